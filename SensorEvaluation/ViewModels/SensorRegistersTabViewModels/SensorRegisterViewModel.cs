using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using SensorEvaluation.Commands;
using SensorEvaluation.Models;

namespace SensorEvaluation.ViewModels.SensorRegistersTabViewModels
{
    /// <summary>
    /// A register of the selected sensor: its value read from the hub shown as binary, hex and decimal,
    /// its writeable bit groups editable.
    /// </summary>
    public class SensorRegisterViewModel : ViewModelBase
    {
        /// <summary>
        /// _value is the value last read from the hub and _shownValue the edited one; Changed
        /// compares the two.
        /// </summary>
        private readonly SensorRegistersTabViewModel _parent;
        private int _value;
        private int _shownValue;

        /// <summary>
        /// A register described by the data sheet.
        /// </summary>
        public SensorRegisterViewModel(SensorRegistersTabViewModel parent, RegisterUiLayer register)
        {
            _parent = parent;
            Address = register.Address;
            Name = register.Name;
            Description = register.Description;
            Lenght = register.Lenght;
            // BitGroups must exist before ReloadValue, because the IntShownValue setter raises a
            // change on every bit group.
            BitGroups = register.BitGroups.Select(bg => new BitsGroupViewModel(this, bg)).ToList();
            SelectedSensor = parent.SelectedSensor?.Name;
            ReloadValue(register.Value);
        }

        /// <summary>
        /// A register the data sheet does not describe (hidden register): one writeable byte.
        /// </summary>
        public SensorRegisterViewModel(SensorRegistersTabViewModel parent, Register register)
            : this(parent, new RegisterUiLayer
            {
                Name = register.Name,
                Address = register.Address,
                Value = register.Value,
                Description = string.Empty,
                Lenght = 8,
                BitGroups = new[] { new BitsGroup { Bits = "7:0", Writeable = true, Tooltip = string.Empty, RegisterLenght = 8 } }
            })
        {
        }

        public int Address { get; }

        /// <summary>
        /// X2 gives at least two digits: 5 gives "0x05" and 300 gives "0x12C".
        /// </summary>
        public string AddresHex => "0x" + Address.ToString("X2");

        public string Name { get; }

        public string Description { get; }

        public int Lenght { get; }

        /// <summary>
        /// Name of the sensor the register belongs to.
        /// </summary>
        public string SelectedSensor { get; }

        public List<BitsGroupViewModel> BitGroups { get; }

        /// <summary>
        /// The value as edited in the bit groups.
        /// </summary>
        public int IntShownValue
        {
            get => _shownValue;
            private set
            {
                _shownValue = value;
                OnPropertyChanged(nameof(IntShownValue));
                OnPropertyChanged(nameof(HexShownValue));
                OnPropertyChanged(nameof(BinaryShownValue));
                OnPropertyChanged(nameof(Changed));
                // Each group's Value is cut out of BinaryShownValue, so every edit must refresh
                // all the groups.
                BitGroups.ForEach(bg => bg.OnPropertyChanged(nameof(bg.Value)));
            }
        }

        public string HexShownValue => "0x" + IntShownValue.ToString("X2");

        /// <summary>
        /// PadLeft only pads and never cuts: 5 with Lenght 8 gives "00000101". Index 0 is the most
        /// significant digit, and group Start counts from there.
        /// </summary>
        public string BinaryShownValue => Convert.ToString(IntShownValue, 2).PadLeft(Lenght, '0');

        /// <summary>
        /// The binary value before the last reload of the registers.
        /// </summary>
        public string RegisterBeforeReload { get; set; }

        /// <summary>
        /// True when edited and not yet written to the hub.
        /// </summary>
        public bool Changed => IntShownValue != _value;

        /// <summary>
        /// Reads this register again from the hub.
        /// </summary>
        public ICommand Reload => new DelegateCommand(() => _parent.UpdateRegisterValue(this));

        /// <summary>
        /// Takes the value read from the hub, dropping any edit.
        /// </summary>
        public void ReloadValue(int value)
        {
            // _value is set first so that the Changed notification raised by IntShownValue already
            // reads false.
            _value = value;
            IntShownValue = value;
        }

        /// <summary>
        /// Puts the bits of a group into the shown value.
        /// </summary>
        internal void SetBits(BitsGroup group, string bits)
        {
            // The string keeps its length because the group setter only passes bits of the group's
            // length. For example, "00000101" with Start 4, Lenght 2 and bits "11" becomes
            // "00001101", which is 13.
            var binary = BinaryShownValue.Remove(group.Start, group.Lenght).Insert(group.Start, bits);
            IntShownValue = Convert.ToInt32(binary, 2);
        }
    }

    /// <summary>
    /// A group of bits of a register, edited as binary digits where writeable.
    /// </summary>
    public class BitsGroupViewModel : ViewModelBase
    {
        private readonly SensorRegisterViewModel _register;
        private readonly BitsGroup _group;

        public BitsGroupViewModel(SensorRegisterViewModel register, BitsGroup group)
        {
            _register = register;
            _group = group;
        }

        public string Bits => _group.Bits;

        public bool Writeable => _group.Writeable;

        public string Tooltip => _group.Tooltip;

        /// <summary>
        /// The group's bits; a new value is taken when writeable and made of as many 0/1 digits as the group has bits.
        /// </summary>
        public string Value
        {
            // Substring throws when Start plus Lenght runs past the binary string.
            get => _register.BinaryShownValue.Substring(_group.Start, _group.Lenght);
            set
            {
                if (Writeable && value != null && value.Length == _group.Lenght && value.All(c => c == '0' || c == '1'))
                {
                    _register.SetBits(_group, value);
                }
                else
                {
                    // A rejected entry re-raises the change, so the view reads back the current
                    // bits and the typed text is discarded.
                    OnPropertyChanged(nameof(Value));
                }
            }
        }
    }
}
