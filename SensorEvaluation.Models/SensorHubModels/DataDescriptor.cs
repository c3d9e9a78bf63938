/*
 * Describes one data channel that a sensor reports: Id can be changed later, while name, type and
 * unit are fixed at construction.
 */
using System.Net;

namespace SensorEvaluation.Models.SensorHubModels
{
    public class DataDescriptor : ModelBase
    {
        private string id = string.Empty;
        private readonly string name = string.Empty;
        private readonly string type = string.Empty;
        private readonly string unit = string.Empty;

        public DataDescriptor(string id, string name, string type, string unit)
        {
            this.id = id;
            this.name = name;
            this.type = type;
            // HTML entities in the unit are decoded once here, so a unit given as "&amp;" is
            // stored as "&".
            this.unit = WebUtility.HtmlDecode(unit);
        }

        public string Id
        {
            get { return id; }
            set
            {
                id = value;
            }
        }
        public string Name
        {
            get { return name; }
        }
        public string Type
        {
            get { return type; }
        }
        public string Unit
        {
            get { return unit; }
        }
    }
}
