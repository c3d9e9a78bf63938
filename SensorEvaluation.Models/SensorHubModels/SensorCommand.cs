/*
 * Pairs a display name with an Action, so a command can be listed by name and run later.
 */
using System;

namespace SensorEvaluation.Models.SensorHubModels
{
    public class SensorCommand
    {
        private string _name;
        private Action _action;

        public SensorCommand(string commandName, Action commandAction)
        {
            _name = commandName;
            _action = commandAction;
        }

        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Invokes the stored Action on the calling thread; a null action throws
        /// NullReferenceException.
        /// </summary>
        public void Execute()
        {
            _action();
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
