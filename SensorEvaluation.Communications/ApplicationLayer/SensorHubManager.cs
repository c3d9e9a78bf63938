/*
 * Runs the host side of a text protocol with a sensor hub over an IDataLink. Received packets
 * arrive through two synchronized handlers, and commands leave through Transmit. Before the
 * handshake is done, JSON replies drive a state machine in InterpretMessage. It sends hello, info,
 * one sinfo per sensor and the register and mode requests, then reads all mode values, building
 * the SensorHub model. After the handshake, comma-separated measurements are parsed, added to the
 * sensor model, raised as events and written to SensorDataStorage. JSON replies are then matched
 * by _expectedType to the pending mode, settings or register request. The public command methods
 * send a request, then wait up to one second on a semaphore the receive handler releases;
 * IsReplyAwaited keeps later replies from releasing a wait.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SensorEvaluation.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SensorEvaluation.Communications.DataLinkLayer;
using SensorEvaluation.Models;
using SensorEvaluation.Models.SensorHubModels;

namespace SensorEvaluation.Communications.ApplicationLayer
{
    /// <summary>
    /// This class manages the access to a SensorHub and the communication with all its sensors.
    /// </summary>
    public class SensorHubManager : ISensorHubManager
    {
        /// <summary>
        /// The hello reply's protocol type must equal this identifier, compared ignoring case in
        /// CheckHelloMessage, or the handshake stops at its first step.
        /// </summary>
        private const string SesProtocolUniqueIdentifier = "urn:{557c199c-d246-43d5-8079-a68986BBaeb1}";
        /// <summary>
        /// Folder under the user's temp path handed to SensorDataStorage, which receives each
        /// parsed measurement with its UTC time stamp.
        /// </summary>
        private static readonly string DATA_STORAGE_DIRECTORY = Path.GetTempPath() + @"brirara_sensorevaluation_data\";

        /// <summary>
        /// Command templates filled with String.Format; for example SET_REGISTER_MSG with sensor
        /// "2", address 16 and value 5 gives "set sid=2;addr=16;value=5". SINFO_MSG takes a sensor
        /// id, while REGISTER_MSG and MODE_MSG take a zero-based index during the handshake.
        /// </summary>
        private const string SINFO_MSG = "sinfo id={0}";
        private const string START_SENSOR_MSG = "start_sensor id={0}";
        private const string STOP_SENSOR_MSG = "stop_sensor id={0}";
        private const string REGISTER_MSG = "register id={0}";
        private const string MODE_MSG = "mode id={0}";
        private const string SET_REGISTER_MSG = "set sid={0};addr={1};value={2}";
        private const string GET_REGISTER_MSG = "get sid={0};addr={1}";

        /// <summary>
        /// Milliseconds each reply wait lasts, and also the window after a send in which
        /// IsReplyAwaited still lets a reply release a wait.
        /// </summary>
        private const int ACK_WAIT_TIMEOUT = 1000;

        /// <summary>
        /// Each semaphore starts at zero and is released by the receive handler once per matching
        /// reply. _ackSemaphore serves both ACK and NACK, _modeSemaphore is shared by single-mode,
        /// all-modes and settings replies, and _registerSemaphore serves register value replies and
        /// holds at most one pending release.
        /// </summary>
        private readonly Semaphore _ackSemaphore = new Semaphore(0, 100);
        private readonly Semaphore _modeSemaphore = new Semaphore(0, 100);
        private readonly Semaphore _registerSemaphore = new Semaphore(0, 1);
        private readonly IDataLink _dataLink;
        private readonly SensorDataStorage _sensorDataStorage = new SensorDataStorage(DATA_STORAGE_DIRECTORY);

        /// <summary>
        /// Handshake step that InterpretMessage waits on; it only steers messages while
        /// _isHandshakeFinished is false.
        /// </summary>
        private SesProtocolState _curState;
        private readonly bool _isAckActive;

        /// <summary>
        /// Zero-based positions in the sensor id list, the register list and the mode list used by
        /// the next sinfo, register or mode request; InitHandshake resets all three.
        /// </summary>
        private int _curSinfoNumber;
        private Hello _hello;
        private Registers _registers;
        private Modes _modes;
        private int _curRegisterNumber;
        private int _curModesNumber;
        /// <summary>
        /// Chooses how JSON is handled: false sends it to the handshake state machine, true matches
        /// it against _expectedType. Measurements are dropped until it is true.
        /// </summary>
        private bool _isHandshakeFinished;
        /// <summary>
        /// Type of JSON reply the latest request expects after the handshake; a reply is only taken
        /// if it checks out as this type, so only the most recent kind of request can be answered.
        /// </summary>
        private Type _expectedType;
        /// <summary>
        /// ACK and NACK packets received inside the wait window and not yet taken by WaitAckAsync.
        /// </summary>
        private int _ackReceived;
        private int _nackReceived;
        /// <summary>
        /// Latest single-mode, all-modes and settings replies; the receive handler writes them and
        /// the waiting tasks read them afterwards.
        /// </summary>
        private ModeValue _curModeChange;
        private List<ModeValue> _curModesChange;
        private List<Setting> _settings;
        /// <summary>
        /// Held only while a request sets _expectedType and is sent, not during the wait for its
        /// reply.
        /// </summary>
        private readonly object _writeLock = new object();
        private bool _isConnected;
        private Register _curRegister;
        /// <summary>
        /// Device time stamp of the previous measurement, or -1 before the first one after a
        /// handshake starts; used to detect out-of-order data.
        /// </summary>
        private long _lastTimeStamp = -1;
        /// <summary>
        /// Environment.TickCount when Transmit last ran, read by IsReplyAwaited.
        /// </summary>
        private int _lastTransmitTime;

        /// <summary>
        /// Initializes a new SensorHubManager instance.
        /// </summary>
        /// <param name="id">Id for SensorHubManager.</param>
        /// <param name="dataLink">DataLink to use for communication with the Sensor Hub.</param>
        public SensorHubManager(string id, IDataLink dataLink)
        {
            Id = id;

            _dataLink = dataLink;

            // Both handlers are attached here, so every packet the link delivers goes through this
            // instance from construction on.
            _dataLink.PacketReceived += DataLinkPacketReceived;
            _dataLink.BinaryPacketReceived += DataLinkBinaryPacketReceived;
        }

        /// <summary>
        /// Synchronized locks on this instance, so binary and text packets are handled one at a
        /// time; a binary packet is passed on unparsed as raw payload bytes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void DataLinkBinaryPacketReceived(object sender, Packet p)
        {
            SensorBinaryDataReceived?.Invoke(this, new SensorData<byte[]>(p.GetBytesOfPayload()));
        }

        /// <summary>
        /// Routes each text packet by content: a leading '{' or '[' means JSON, a leading 'd' a
        /// debug message, an exact ACK or NACK keyword a command outcome, anything else a
        /// measurement. An empty payload throws ArgumentOutOfRangeException at ElementAt(0), which
        /// the matching catch logs. Every exception from the body is caught and logged with the
        /// received text.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void DataLinkPacketReceived(object sender, Packet packet)
        {
            var receivedMsg = "";
            try
            {
                receivedMsg = System.Text.Encoding.ASCII.GetString(packet.GetBytesOfPayload());
                if (receivedMsg.ElementAt(0).Equals('{') || receivedMsg.ElementAt(0).Equals('['))
                {
                    // json message
                    if (_isHandshakeFinished)
                    {
                        // Catch Mode Changes
                        if (_expectedType == typeof(ModeValue) && CheckMessage(receivedMsg, out _curModeChange))
                        {
                            // A single mode reply sets CurrentValue on the matching mode of its
                            // sensor, releases a GetMode wait only inside the window, and is
                            // raised as a one-element change list.
                            var changedMode =
                                SensorHub.GetSensor(_curModeChange.SensorId).Modes.FirstOrDefault(m => m.Command == _curModeChange.Command);
                            if (changedMode != null)
                                changedMode.CurrentValue = _curModeChange.Value;
                            if (IsReplyAwaited)
                                _modeSemaphore.Release();
                            SensorModeChanged?.Invoke(this, new List<ModeValue> { _curModeChange });
                        }

                        // Catch Mode Changes
                        if (_expectedType == typeof(List<ModeValue>) && CheckMessage(receivedMsg, out _curModesChange))
                        {
                            // The wait is released before the model is updated. A listed mode the
                            // model does not hold makes Find return null, and the assignment then
                            // throws into the catch below.
                            if (IsReplyAwaited)
                                _modeSemaphore.Release();
                            _curModesChange.ForEach(m => SensorHub.GetSensor(m.SensorId).Modes.Find(sm => sm.Command == m.Command).CurrentValue = m.Value);
                            SensorModeChanged?.Invoke(this, _curModesChange);
                        }

                        // Catch Settings
                        if (_expectedType == typeof(List<Setting>) && CheckMessage(receivedMsg, out _settings))
                        {
                            // Replaces the hub's whole settings list and releases GetAllSettings
                            // through the same semaphore as mode replies.
                            SensorHub.Settings = _settings;
                            if (IsReplyAwaited)
                                _modeSemaphore.Release();
                        }

                        // Catch Register Changes
                        if (_expectedType == typeof(Register) && CheckRegisterValueMassage(receivedMsg, out _curRegister))
                        {
                            // _curRegister, filled by the check just above, is what GetRegister
                            // and GetRegisterValue copy once this release wakes them.
                            if (IsReplyAwaited)
                                _registerSemaphore.Release();
                        }
                    }
                    else
                    {
                        // Before the handshake ends, every JSON message feeds the state machine,
                        // whatever _expectedType holds.
                        InterpretMessage(receivedMsg);
                    }
                }
                else if (receivedMsg.ElementAt(0).Equals('d'))
                {
                    ParseDebugMessage(receivedMsg);
                }
                else if (receivedMsg.Equals(SesProtocolKeywords.ACK))
                {
                    // An outcome more than ACK_WAIT_TIMEOUT after the last send is dropped, so a
                    // late reply to a timed-out command is not counted for the next one. The
                    // counter is raised before the release so the woken WaitAckAsync finds it.
                    if (!IsReplyAwaited)
                        return;
                    Interlocked.Increment(ref _ackReceived);
                    _ackSemaphore.Release();
                }
                else if (receivedMsg.Equals(SesProtocolKeywords.NACK))
                {
                    if (!IsReplyAwaited)
                        return;
                    // Same as for ACK, but counted in _nackReceived, which WaitAckAsync turns into
                    // a false result.
                    Interlocked.Increment(ref _nackReceived);
                    _ackSemaphore.Release();
                }
                else
                {
                    // Measurements are dropped until the handshake has built the sensor model.
                    if (!_isHandshakeFinished)
                        return;
                    // Null here means the text was not four comma-separated fields with a numeric
                    // value and time stamp; the payload is then logged as hex and dropped.
                    var data = ParseMeasurement(receivedMsg, packet.ReceivedTimeStamp);

                    if (data == null)
                    {
                        Logger.debg("Package:" + BitConverter.ToString(packet.GetBytesOfPayload()).Replace("-",""), "DataLinkPacketReceived");
                        return;
                    }
                    // UTC time derived from the device time stamp through the packet's receive
                    // time; storage gets this value, while the sensor model and event keep the
                    // device time stamp.
                    var timestamp = (long)packet.ReceivedTimeStamp.GetUtcTimeStamp(data.GetTimeStamp());
                    if (SensorDataReceived != null)
                    {
                        // Sensor model updates and the event happen only while SensorDataReceived
                        // has a subscriber; storage below gets the value either way.
                        if (_lastTimeStamp < 0)
                        {
                            _lastTimeStamp = data.GetTimeStamp();
                        }
                        // The first value has none before it to be out of order with and is taken as the others are.
                        {
                            // Out-of-order check against the previous device time stamp. With
                            // _lastTimeStamp 100, a value stamped 90 gives -10, is logged and kept
                            // out of model and event, then becomes the new reference, so a
                            // following 95 is accepted. Equal stamps give 0 and are accepted.
                            var difference = data.GetTimeStamp() - _lastTimeStamp;
                            if (difference < 0)
                            { Logger.err($"Error in Data Order {_lastTimeStamp} : {data.GetTimeStamp()}", "DataLinkPacketReceived"); }
                            else
                            {
                                // Values for a sensor id the model does not know are neither
                                // stored on a sensor nor raised.
                                var sen = SensorHub.GetSensor(data.GetId());
                                if (sen != null)
                                {
                                    sen.AddValue(data.GetDataId(), data.GetData(), data.GetTimeStamp());
                                    SensorDataReceived(this, data);
                                }
                            }
                        }
                        _lastTimeStamp = data.GetTimeStamp();
                    }

                    // Every parsed measurement reaches storage, including ones rejected as out of
                    // order and ones received with no subscriber.
                    _sensorDataStorage.AddSensorData(data, timestamp);
                }
            }
            catch (ArgumentOutOfRangeException e)
            {
                Logger.err($"Failed to handle received message. Argument issue: " + e.Message + ". ReceivedMsg: '" + receivedMsg + "'.", "DataLinkPacketReceived");
            }
            catch (ObjectDisposedException e)
            {
                Logger.err($"Failed to handle received message. Issue: " + e.Message + ". ReceivedMsg: " + receivedMsg + "'.", "DataLinkPacketReceived");
            }
            catch (Exception e)
            {
                // Before the handshake ends, any other failure is also logged as a handshake
                // error; the handshake state is not reset here, so the next reply is read against
                // the same step.
                if (!_isHandshakeFinished)
                    Logger.err($"Handshake failed: " + e.Message + ". ReceivedMsg: " + receivedMsg + "'.", "DataLinkPacketReceived");
                Logger.debg($"Unexpected exception: " + e.Message + ". ReceivedMsg: " + receivedMsg + "'.", "DataLinkPacketReceived");
            }
        }

        /// <summary>
        /// Reads a 'd' packet as comma-separated fields: field 1 is the message class, field 2 the
        /// sensor id and field 3 the text, field 0 unused. With fewer than four fields it is only
        /// logged. Class "w" becomes "Warning", other classes pass as sent, and text after a
        /// further comma is dropped.
        /// </summary>
        private void ParseDebugMessage(string message)
        {
            var parts = message.Split(',');
            Logger.info(message, "ParseDebugMessage");
            if (parts.Length < 4)
                return;

            var typeOfError = parts[1];
            var id = parts[2];
            var debugMessage = parts[3];

            // The warning log and the event happen only when a handler is attached.
            if (SensorErrorMessageReceived != null)
            {
                if (typeOfError.Equals("w"))
                {
                    typeOfError = "Warning";
                }
                Logger.warn($"error sensor id={id} Msg={debugMessage}", "ParseDebugMessage");
                SensorErrorMessageReceived(this, new SensorErrorMessage { Message = debugMessage, SensorId = id, MessageClass = typeOfError });
            }
        }

        /// <summary>
        /// Parses "sensorId,dataId,value,timestamp"; for example "3,x,1.5,1200" gives sensor "3",
        /// data "x", value 1.5 and device time 1200, and fields past the fourth are ignored. The
        /// value uses the invariant culture, so '.' is the decimal point; the time stamp uses the
        /// current culture's integer rules.
        /// </summary>
        private static ISensorData<double> ParseMeasurement(string message, ReceivedDataTimestamp receivedTimeStamp)
        {
            var parts = message.Split(',');

            if (parts.Length < 4)
            {
                Logger.debg($"ACII package lost. Parsing failed: less than 3 commas found", "ParseMeasurement");
                return null;
            }

            var sensorId = parts[0];
            var dataId = parts[1];
            double value;
            if (!double.TryParse(parts[2], NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                Logger.debg($"ACII package lost. Parsing failed: value is not of double type", "ParseMeasurement");
                return null;
            }
            long timestamp;
            if (!long.TryParse(parts[3], out timestamp))
            {
                Logger.debg($"ACII package lost. Parsing failed: timestamp is not of long type", "ParseMeasurement");
                return null;
            }

            // The result carries both the device time stamp and its UTC conversion.
            return new SensorData<double>(sensorId, dataId, value, timestamp,(long)receivedTimeStamp.GetUtcTimeStamp(timestamp));
        }

        /// <summary>
        /// Passes through to storage; SensorDataStorage decides what sensorInx selects.
        /// </summary>
        public SensorDataStorage.SensorDataBuffer GetSensorDataBuffer(int sensorInx)
        {
            return _sensorDataStorage.GetSensorDataBuffer(sensorInx);
        }

        /// <summary>
        /// Resets the step, counters and time stamp reference, then sends HELLO; the hub's replies
        /// drive the rest through InterpretMessage on the receive path.
        /// </summary>
        private void InitHandshake()
        {
            _curState = SesProtocolState.HELLO;
            _isHandshakeFinished = false;
            // A new connection reads the hub's sensors, registers, modes and time stamps from the start.
            _curSinfoNumber = 0;
            _curRegisterNumber = 0;
            _curModesNumber = 0;
            _lastTimeStamp = -1;
            Transmit(new Packet(SesProtocolKeywords.HELLO));
        }

        /// <summary>
        /// ACK and NACK from the host are sent only when _isAckActive is set.
        /// </summary>
        private void SendAck()
        {
            if (_isAckActive)
                Transmit(new Packet(SesProtocolKeywords.ACK));
        }

        private void SendNack()
        {
            if (_isAckActive)
                Transmit(new Packet(SesProtocolKeywords.NACK));
        }

        /// <summary>
        /// One handshake step per JSON reply: HELLO, INFO, one SINFO per sensor id, Registers, one
        /// REGISTER per index, MODES, one MODE per index, MODE_VALUES, then START with
        /// _isHandshakeFinished set. Each step checks the reply, stores it into SensorHub and sends
        /// the next request. A failed HELLO throws; other failed checks stay in the same step
        /// without resending the request.
        /// </summary>
        private void InterpretMessage(string message)
        {
            switch (_curState)
            {
                case SesProtocolState.HELLO:
                    // Wait for hello
                    if (CheckHelloMessage(message))
                    {
                        SendAck();
                        // Send info
                        Transmit(new Packet(SesProtocolKeywords.INFO));
                        _curState = SesProtocolState.INFO;
                    }
                    else
                    {
                        SendNack();
                        throw new SensorHubException("Handshake failed");
                    }
                    break;
                case SesProtocolState.INFO:
                    // Wait for info
                    if (CheckInfoMessage(message))
                    {
                        SendAck();
                        // A hub reporting no sensors ends the handshake here, skipping the
                        // register and mode steps and the CreateFile storage restart.
                        if (SensorHub.SensorIds.Count == 0)
                        {
                            _isHandshakeFinished = true;
                            _curState = SesProtocolState.START;
                            SensorHubInfoReceived?.Invoke(this, SensorHub);
                        }
                        else
                        {
                            // Send sensor info
                            Transmit(new Packet(String.Format(SINFO_MSG, SensorHub.SensorIds.ElementAt(_curSinfoNumber))));
                            _curState = SesProtocolState.SINFO;
                        }
                    }
                    else
                    {
                        SendNack();
                    }
                    break;
                case SesProtocolState.SINFO:
                    // Wait for sinfo
                    if (CheckSinfoMessage(message))
                    {
                        // Ids are requested in SensorIds order; with three ids, sinfo goes out for
                        // positions 0, 1 and 2, and the third reply moves on to registers and
                        // resets the position.
                        _curSinfoNumber++;
                        if (_curSinfoNumber < SensorHub.SensorIds.Count)
                        {
                            // Send more sinfo
                            Transmit(new Packet(String.Format(SINFO_MSG, SensorHub.SensorIds.ElementAt(_curSinfoNumber))));
                        }
                        else
                        {
                            // Send "registers"
                            Transmit(new Packet(SesProtocolKeywords.REGISTERS));
                            _curState = SesProtocolState.Registers;
                            _curSinfoNumber = 0;
                        }
                    }
                    else
                    {
                        SendNack();
                    }
                    break;
                case SesProtocolState.Registers:
                    // Wait for Registers
                    if (CheckRegistersMessage(message))
                    {
                        // A register count of zero goes straight to the modes request; otherwise
                        // register 0 is asked for first.
                        if (_curRegisterNumber != _registers.registers)
                        {
                            // Send first register
                            Transmit(new Packet(String.Format(REGISTER_MSG, _curRegisterNumber)));
                            _curState = SesProtocolState.REGISTER;
                        }
                        else
                        {
                            // Send mode
                            Transmit(new Packet(SesProtocolKeywords.MODES));
                            _curState = SesProtocolState.MODES;
                        }
                    }
                    else
                    {
                        SendNack();
                    }
                    break;
                case SesProtocolState.REGISTER:
                    // Wait for Register
                    if (CheckRegisterMessage(message))
                    {
                        // After index count minus one has been answered, the modes list is
                        // requested.
                        _curRegisterNumber++;
                        if (_curRegisterNumber < _registers.registers)
                        {
                            // Send more Register
                            Transmit(new Packet(String.Format(REGISTER_MSG, _curRegisterNumber)));
                        }
                        else
                        {
                            _curState = SesProtocolState.MODES;
                            // Send modes
                            Transmit(new Packet(SesProtocolKeywords.MODES));
                        }
                    }
                    break;
                case SesProtocolState.MODES:
                    // Wait for Modes
                    if (CheckModesMessage(message))
                    {
                        // With no modes the handshake ends here, skipping the MODE and MODE_VALUES
                        // steps; storage is restarted before _isHandshakeFinished is set, so it is
                        // ready before the first measurement is accepted.
                        if (_curModesNumber < _modes.modes)
                        {
                            // Send mode
                            Transmit(new Packet(String.Format(MODE_MSG, _curModesNumber)));
                            _curState = SesProtocolState.MODE;
                        }
                        else
                        {
                            _curState = SesProtocolState.START;
                            CreateFile();
                            _isHandshakeFinished = true;
                            SensorHubInfoReceived?.Invoke(this, SensorHub);
                        }
                    }
                    else
                    {
                        SendNack();
                    }
                    break;
                case SesProtocolState.MODE:
                    // Wait for Mode
                    if (CheckModeMessage(message))
                    {
                        _curModesNumber++;
                        if (_curModesNumber < _modes.modes)
                        {
                            // Send more Mode
                            Transmit(new Packet(String.Format(MODE_MSG, _curModesNumber)));
                        }
                        else
                        {
                            // After the last mode description, the current values of all modes are
                            // read in one request.
                            Transmit(new Packet(SesProtocolKeywords.GET_ALL_MODES));
                            _curState = SesProtocolState.MODE_VALUES;
                        }
                    }
                    break;
                case SesProtocolState.MODE_VALUES:
                    // The handshake ends after this reply whether or not it parses; a parsed list
                    // only sets CurrentValue on the modes it names.
                    if (CheckMessage(message, out _curModesChange))
                    {
                        _curModesChange.ForEach(s => Logger.info(s.SensorId + " " + s.Command + " " + s.Value, "InterpretMessage"));
                        _curModesChange.ForEach(m => SensorHub.GetSensor(m.SensorId).Modes.Find(sm => sm.Command == m.Command).CurrentValue = m.Value);
                    }
                    _curState = SesProtocolState.START;
                    CreateFile();
                    _isHandshakeFinished = true;
                    SensorHubInfoReceived?.Invoke(this, SensorHub);
                    break;
                case SesProtocolState.START:
                    // Wait for a sensor value
                    NotifyIfCorrect(message);
                    break;
                case SesProtocolState.VARIABLES:
                    break;
                case SesProtocolState.VARIABLE:
                    break;
                case SesProtocolState.STOP:
                    break;
                case SesProtocolState.SET:
                    break;
                case SesProtocolState.GET:
                    break;
                case SesProtocolState.ALIVE:
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Restarts SensorDataStorage with the hub's ports; a false result or exception is only
        /// logged, so the handshake still completes.
        /// </summary>
        private void CreateFile()
        {
            if (SensorHub == null)
                return;

            try
            {
                if (!_sensorDataStorage.Restart(SensorHub.SensorHubPorts))
                {
                    throw new Exception("Error in sensorDataStorage.Restart");
                }
            }
            catch (Exception e)
            {
                Logger.err($"Failed to restart Sensor Data Storage. Issue: '" + e.Message + "'.", "CreateFile");
            }
        }

        /// <summary>
        /// Raises a JSON-encoded SensorData as a measurement; one without an id is ignored.
        /// </summary>
        private void NotifyIfCorrect(string message)
        {
            var ssd = JsonConvert.DeserializeObject<SensorData<double>>(message) as ISensorData<double>;
            if (ssd.GetId() == null)
                return;
            SensorDataReceived?.Invoke(this, ssd);
        }

        /// <summary>
        /// Any JSON object passes; the register count kept in _registers bounds the REGISTER steps.
        /// </summary>
        private bool CheckRegistersMessage(string message)
        {
            _registers = JsonConvert.DeserializeObject<Registers>(message);
            if (_registers == null)
                return false;
            return true;
        }

        /// <summary>
        /// Any JSON object passes; the mode count kept in _modes bounds the MODE steps.
        /// </summary>
        private bool CheckModesMessage(string message)
        {
            _modes = JsonConvert.DeserializeObject<Modes>(message);
            if (_modes == null)
                return false;
            return true;
        }

        /// <summary>
        /// Builds a register from the reply's addr and val fields only; any non-null JSON passes,
        /// leaving the other register fields at their defaults.
        /// </summary>
        private bool CheckRegisterValueMassage(string message, out Register register)
        {

            dynamic json = JsonConvert.DeserializeObject(message);

            if (json == null)
            {
                register = null;
                return false;
            }

            register = new Register
            {
                Address = json.addr,
                Value = (int)json.val
            };
            return true;
        }

        /// <summary>
        /// A description needs a name and an address other than -1. Each sensor named in its
        /// relates array gets its own copy via new Register(register), so sensors never share one
        /// register object. The relates array is read from the same text with JObject.Parse, and a
        /// message without it throws.
        /// </summary>
        private bool CheckRegisterMessage(string message, out Register register)
        {
            register = JsonConvert.DeserializeObject<Register>(message);
            IList<string> relates = (from t in JObject.Parse(message)["relates"] select (string)t).ToList();

            if (register?.Name == null || register.Address == -1)
                return false;

            foreach (var port in SensorHub.SensorHubPorts)
            {
                foreach (var s in relates)
                {
                    if (port.Sensors.Exists(sen => sen.Id == s))
                    {
                        port.Sensors.First(sen => sen.Id == s).Registers.Add(new Register(register));
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Handshake form that discards the parsed register, as it is already stored on the related
        /// sensors.
        /// </summary>
        private bool CheckRegisterMessage(string message)
        {
            return CheckRegisterMessage(message, out _);
        }

        /// <summary>
        /// Deserializes as T and checks the fields that type needs: a Mode needs a name, command
        /// and possible values; a Sensor needs id, manufacturer, type and data descriptors; a
        /// ModeValue needs non-empty sensor id, command and value. Only JsonReaderException is
        /// caught, and other types pass once deserializing succeeds. Lists of mode values or
        /// settings are also kept in _curModesChange or _settings.
        /// </summary>
        private bool CheckMessage<T>(string message, out T obj) where T : class
        {
            try
            {
                obj = JsonConvert.DeserializeObject<T>(message);
            }
            catch (JsonReaderException e)
            {
                Logger.err("Failed to deserialized received message. Issue: '" + e.Message + "'.", "CheckMessage");
                obj = null;
                return false;
            }

            // check mode
            if (obj is Mode)
            {
                var mode = obj as Mode;
                if (mode.Name.Length == 0 || mode.Command.Length == 0 || mode.PossibleValues == null)
                    return false;
                return true;
            }
            if (obj is Sensor)
            {
                var sensor = obj as Sensor;
                if (sensor.Id == null || sensor.Manufacturer == null || sensor.Type == null || sensor.DataDescriptors == null)
                    return false;
                return true;
            }
            if (obj is ModeValue)
            {
                var mode = obj as ModeValue;
                if (mode.SensorId.Length == 0 || mode.Command.Length == 0 || mode.Value.Length == 0)
                    return false;
                return true;
            }
            if (obj is List<ModeValue>)
            {
                _curModesChange = obj as List<ModeValue>;
            }
            if (obj is List<Setting>)
            {
                _settings = obj as List<Setting>;
            }
            return true;
        }

        /// <summary>
        /// Unlike registers, the same Mode object is added to every sensor in its Relates list, so
        /// setting CurrentValue through one sensor changes it for all of them.
        /// </summary>
        private bool CheckModeMessage(string message)
        {
            var mode = JsonConvert.DeserializeObject<Mode>(message);
            if (mode.Name.Length == 0 || mode.Command.Length == 0 || mode.PossibleValues == null)
                return false;

            foreach (var port in SensorHub.SensorHubPorts)
            {
                foreach (var s in mode.Relates)
                {
                    if (port.Sensors.Exists(sen => sen.Id == s))
                    {
                        port.Sensors.First(sen => sen.Id == s).Modes.Add(mode);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Checks a sinfo reply and files the sensor in the model. It is named "Sensor" plus its
        /// id, and its id is added to SensorIds if new. It then joins the port with its port
        /// number, which is created on first use with a one-based label, so port 0 is shown as
        /// "Port 1".
        /// </summary>
        private bool CheckSinfoMessage(string message)
        {
            var sensor = JsonConvert.DeserializeObject<Sensor>(message);

            if (String.IsNullOrEmpty(sensor.Id)
                || String.IsNullOrEmpty(sensor.Manufacturer)
                || String.IsNullOrEmpty(sensor.Type)
                || sensor.DataDescriptors == null)
            {
                return false;
            }

            sensor.Name = "Sensor " + sensor.Id;

            if (!SensorHub.SensorIds.Any(s => s == sensor.Id))
            {
                SensorHub.SensorIds.Add(sensor.Id);
            }

            if (SensorHub.SensorHubPorts == null)
            {
                SensorHub.SensorHubPorts = new List<SensorHubPort>();
            }
            if (!SensorHub.SensorHubPorts.Exists(p => p.PortNumber.Equals(sensor.Port)))
            {
                SensorHub.SensorHubPorts.Add(new SensorHubPort($"Port {sensor.Port + 1}", sensor.Port));
            }
            SensorHub.SensorHubPorts.Find(p => p.PortNumber == sensor.Port).Sensors.Add(sensor);
            return true;
        }

        /// <summary>
        /// SensorHub is replaced before the check, so a failing info reply still leaves its model
        /// in place while InterpretMessage waits for another info reply.
        /// </summary>
        private bool CheckInfoMessage(string message)
        {
            var sensorHub = JsonConvert.DeserializeObject<SensorHub>(message);

            SensorHub = sensorHub;

            if (sensorHub.Manufacturer == null
                || sensorHub.Name == null
                || sensorHub.SensorIds == null || sensorHub.Fw == null || sensorHub.Protocol == null)
                return false;

            return true;
        }

        /// <summary>
        /// Passes only when a hello was parsed and its protocol type matches
        /// SesProtocolUniqueIdentifier ignoring case.
        /// </summary>
        private bool CheckHelloMessage(string message)
        {
            _hello = JsonConvert.DeserializeObject<Hello>(message);

            return _hello != null && _hello.ProtocolType.Length != 0 && _hello.ProtocolType.ToLower().Equals(SesProtocolUniqueIdentifier.ToLower());
        }

        /// <summary>
        /// Gets the id of the SensorHubManager.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Gets themodel of the SensorHub.
        /// </summary>
        public SensorHub SensorHub { get; private set; }

        /// <summary>
        /// Gets if connected to sensorHub.
        /// </summary>
        public bool IsConnected { get { return _dataLink != null && _dataLink.IsConnected(); } }

        /// <summary>
        /// Raised when information about the SensorHub got retrieved.
        /// </summary>
        public event SensorHubInfoReceivedHandler SensorHubInfoReceived;

        /// <summary>
        /// Raised when new sensor data was received.
        /// </summary>
        public event SensorDataReceivedHandler SensorDataReceived;

        /// <summary>
        /// Raised after the handshake when a single-mode or all-modes reply has been applied to the
        /// model, with the changed values; a single change comes as a one-element list.
        /// </summary>
        public event SensorModeChangedHandler SensorModeChanged;

        /// <summary>
        /// Raised when an error/warning message was received.
        /// </summary>
        public event SensorErrorMessageHandler SensorErrorMessageReceived;

        /// <summary>
        /// Raised when binary data was received.
        /// </summary>
        public event SensorBinaryDataReceivedHandler SensorBinaryDataReceived;

        /// <summary>
        /// Logs the outgoing text with zero bytes removed and records the send time before sending,
        /// so IsReplyAwaited measures from this send. Link exceptions are only logged; the caller
        /// then gets no reply and its wait times out.
        /// </summary>
        private void Transmit(IPacket data)
        {
            Logger.info("Host: " + System.Text.Encoding.ASCII.GetString(data.GetBytes().Where(b => b != 0).ToArray()), "Transmit");
            _lastTransmitTime = Environment.TickCount;
            try { _dataLink.Transmit(data); }
            catch (Exception e)
            {
                Logger.info(e.Message, "Transmit");
            }
        }

        /// <summary>
        /// Gets if a reply comes while its request can still wait for it: a reply later than the wait time after
        /// the last message sent is one whose request has failed, and is not taken as the reply to a next request.
        /// </summary>
        private bool IsReplyAwaited { get { return Environment.TickCount - _lastTransmitTime <= ACK_WAIT_TIMEOUT; } }

        /// <summary>
        /// Waits on a pool thread up to ACK_WAIT_TIMEOUT for one outcome. A woken wait first tries
        /// to take an ACK by decrementing _ackReceived; below zero, it restores it and tries a NACK
        /// the same way. Example: with _ackReceived 0 and _nackReceived 1, the ACK decrement gives
        /// -1 and is undone, the NACK decrement gives 0, and the result is false. A timeout also
        /// gives false.
        /// </summary>
        private async Task<bool> WaitAckAsync()
        {
            return await Task.Factory.StartNew(() =>
             {
                 if (_ackSemaphore.WaitOne(ACK_WAIT_TIMEOUT))
                 {
                     // Each wait takes one of the outcomes received, as commands sent together each get one.
                     if (Interlocked.Decrement(ref _ackReceived) >= 0)
                     {
                         return true;
                     }
                     Interlocked.Increment(ref _ackReceived);

                     if (Interlocked.Decrement(ref _nackReceived) >= 0)
                     {
                         return false;
                     }
                     Interlocked.Increment(ref _nackReceived);
                 }
                 return false;
             });
        }

        /// <summary>
        /// Start streaming of sensor measurements.
        /// </summary>
        /// <returns>True if command was successful.</returns>
        public async Task<bool> Start()
        {
            Transmit(new Packet(SesProtocolKeywords.START));
            // True only for an ACK inside the wait time; a NACK, timeout or failed send give
            // false.
            return await WaitAckAsync();
        }

        /// <summary>
        /// Stop streaming of sensor measurements.
        /// </summary>
        /// <returns>True if command was successful.</returns>
        public async Task<bool> Stop()
        {
            Transmit(new Packet(SesProtocolKeywords.STOP));
            return await WaitAckAsync();
        }

        /// <summary>
        /// Start streaming of sensor measurements of a specific sensor.
        /// </summary>
        /// <param name="id">Id of the sensor.</param>
        /// <returns>True if command was successful.</returns>
        public async Task<bool> StartSensor(string id)
        {
            var message = string.Format(START_SENSOR_MSG, id);
            Transmit(new Packet(message));
            return await WaitAckAsync();
        }

        /// <summary>
        /// Stop streaming of sensor measurements of a specific sensor.
        /// </summary>
        /// <param name="id">Id of the sensor.</param>
        /// <returns>True if command was successful.</returns>
        public async Task<bool> StopSensor(string id)
        {
            var message = string.Format(STOP_SENSOR_MSG, id);
            Transmit(new Packet(message));
            return await WaitAckAsync();
        }

        /// <summary>
        /// Connects to the SensorHub.
        /// </summary>
        /// <returns>True if connection was successful.</returns>
        public async Task<bool> Connect()
        {
            // A second Connect while connected returns false without touching the link.
            if (_isConnected)
                return false;

            // The link is opened on a pool thread; a failure is logged and leaves _isConnected
            // false.
            await Task.Factory.StartNew(() =>
              {
                  try
                  {
                      _dataLink.Connect();
                      _isConnected = true;
                  }
                  catch (Exception e)
                  {
                      _isConnected = false;
                      Logger.err($"Failed to connect. Issue: '" + e.Message + "'.", "Connect");
                  }
              });

            if (!_dataLink.IsConnected())
                return false;

            // close previous app - possibly hostapp connection
            if (await Stop() && _isConnected)
            {
                await Handshake();
            }
            else if (await Stop() && _isConnected)
            {
                await Handshake();
            }
            else
            {
                // With both stops failing, the link is closed and Connect returns false.
                Logger.err("Couldn't stop sensorhub.", "Connect");
                _isConnected = false;
                _dataLink.Disconnect();
            }
            return _isConnected;
        }

        /// <summary>
        /// Disconnects from the SensorHub.
        /// </summary>
        /// <returns>True if disconnection was successful.</returns>
        public async Task<bool> Disconnect()
        {
            // Returns whether the hub acknowledged the stop, and false when not connected. The
            // link is closed, the flag cleared and storage stopped in every case, each in its own
            // try so one failure does not skip the rest.
            var ret = false;
            try
            {
                if (_isConnected)
                {
                    if (_dataLink != null && _dataLink.IsConnected())
                    {
                        // put Target into Stop
                        ret = await Stop();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.err($"Failed to disconnect. Issue: '" + e.Message + "'.", "Disconnect");
            }
            finally
            {
                try
                {
                    if (_dataLink != null && _dataLink.IsConnected())
                    {
                        _dataLink.Disconnect();
                    }
                }
                catch (Exception e)
                {
                    Logger.err($"Error of disconnecting. Issue: '" + e.Message + "'.", "Disconnect");
                }

                _isConnected = false;

                try
                {
                    _sensorDataStorage.Stop();
                }
                catch (Exception e)
                {
                    Logger.err($"Failed to stop Sensor Data Storage. Issue: '" + e.Message + "'.", "Disconnect");
                }
            }

            return ret;
        }

        /// <summary>
        /// Sets the value of a register.
        /// </summary>
        /// <param name="sensorId">Sensorid of the register.</param>
        /// <param name="address">Address of the register.</param>
        /// <param name="value">Value of the register.</param>
        /// <returns>True on success</returns>
        public async Task<bool> SetRegister(string sensorId, int address, int value)
        {
            var message = String.Format(SET_REGISTER_MSG, sensorId, address, value);
            Transmit(new Packet(message));
            return await WaitAckAsync();
        }

        /// <summary>
        /// Gets the value of a register.
        /// </summary>
        /// <param name="sensorId">Sensorid of the register.</param>
        /// <param name="address">Address of the register.</param>
        /// <returns>Value of the register</returns>
        public async Task<int> GetRegisterValue(string sensorId, int address)
        {
            // _expectedType is set before sending so the reply is matched as a Register. The wait
            // gives -1 on timeout, otherwise the value of a copy of _curRegister.
            var message = String.Format(GET_REGISTER_MSG, sensorId, address);
            _expectedType = typeof(Register);
            Transmit(new Packet(message));
            var waitTask = new Task<int>(() => !_registerSemaphore.WaitOne(ACK_WAIT_TIMEOUT) ? -1 : new Register(_curRegister).Value);
            waitTask.Start();
            return await waitTask;
        }

        /// <summary>
        /// Gets the value of a register.
        /// </summary>
        /// <param name="sensorId">Sensorid of the register.</param>
        /// <param name="address">Address of the register.</param>
        /// <returns>Value of the register</returns>
        public async Task<Register> GetRegister(string sensorId, int address)
        {
            var message = String.Format(GET_REGISTER_MSG, sensorId, address);
            _expectedType = typeof(Register);
            Transmit(new Packet(message));
            // Returns a copy of the received register so later replies overwriting _curRegister do
            // not change it; null on timeout.
            var waitTask = new Task<Register>(() =>
            {
                return !_registerSemaphore.WaitOne(ACK_WAIT_TIMEOUT) ? null : new Register(_curRegister);
            });
            waitTask.Start();
            return await waitTask;
        }

        /// <summary>
        /// Runs InitHandshake on a pool thread and completes once HELLO is sent, not when the
        /// handshake ends.
        /// </summary>
        private async Task Handshake()
        {
            await Task.Factory.StartNew(InitHandshake);
        }

        /// <summary>
        /// Sets the value of a mode.
        /// </summary>
        /// <param name="sensorId">Sensorid of the mode.</param>
        /// <param name="mode">Mode.</param>
        /// <param name="value">Value of the mode.</param>
        /// <returns></returns>
        public async Task<bool> SetMode(string sensorId, string mode, string value)
        {
            // The change is sent under _writeLock, then an ACK is awaited; only after an ACK is
            // the local model updated through ChangeSensorModeValue, and the result needs both to
            // succeed.
            lock (_writeLock)
            {
                var message = SesProtocolKeywords.SET_MODE + " sid=" + sensorId + ";md=" + mode + ";val=" + value;
                Transmit(new Packet(message));
                _expectedType = typeof(Mode);
            }

            var ack = await WaitAckAsync();
            var modeSet = false;

            if (ack)
            {
                modeSet = SensorHub.ChangeSensorModeValue(sensorId, mode, value);
            }

            return ack && modeSet;
        }

        /// <summary>
        /// Waits for a single-mode reply and applies it to the model again; null on timeout or when
        /// no reply has been stored.
        /// </summary>
        private async Task<ModeValue> WaitModeValue()
        {
            return await Task.Factory.StartNew(() =>
            {
                if (!_modeSemaphore.WaitOne(ACK_WAIT_TIMEOUT) || _curModeChange == null)
                    return null;

                var changedMode = SensorHub.GetSensor(_curModeChange.SensorId)?.Modes.First(m => m.Command == _curModeChange.Command);
                if (changedMode != null)
                    changedMode.CurrentValue = _curModeChange.Value;
                return _curModeChange;
            });
        }

        /// <summary>
        /// Returns the list the receive handler stored, or null on timeout; the wait uses
        /// _modeSemaphore, which single-mode and settings replies also release.
        /// </summary>
        private async Task<List<ModeValue>> WaitAllModeValues()
        {
            return await Task.Factory.StartNew(() =>
            {
                return _modeSemaphore.WaitOne(ACK_WAIT_TIMEOUT) ? _curModesChange : null;
            });
        }

        /// <summary>
        /// Gets the value of a mode.
        /// </summary>
        /// <param name="sensorId">Sensorid of the mode.</param>
        /// <param name="mode">Mode.</param>
        public async Task<ModeValue> GetMode(string sensorId, string mode)
        {
            // _expectedType is set before sending so a reply arriving at once is already matched
            // as a ModeValue.
            lock (_writeLock)
            {
                var message = "get_mode" + " sid=" + sensorId + ";md=" + mode;
                _expectedType = typeof(ModeValue);
                Transmit(new Packet(message));
            }
            return await WaitModeValue();
        }

        /// <summary>
        /// Gets the current values of all modes.
        /// </summary>
        public async Task<List<ModeValue>> GetAllModes()
        {
            lock (_writeLock)
            {
                // Set before sending so the reply is matched as a list of mode values, which also
                // updates the model and raises SensorModeChanged.
                _expectedType = typeof(List<ModeValue>);
                Transmit(new Packet(SesProtocolKeywords.GET_ALL_MODES));
            }
            return await WaitAllModeValues();
        }

        /// <summary>
        /// Sets the value of a setting.
        /// </summary>
        /// <param name="setting">Setting.</param>
        /// <param name="value">Value of the mode.</param>
        /// <returns></returns>
        public async Task<bool> SetSetting(string setting, string value)
        {
            lock (_writeLock)
            {
                // Only an ACK is awaited; the model's settings are not changed here.
                var message = "set_setting" + " setting=" + setting + ";val=" + value;
                Transmit(new Packet(message));
                _expectedType = typeof(Mode);
            }

            return await WaitAckAsync();
        }


        /// <summary>
        /// Gets all Settings
        /// </summary>
        /// <returns></returns>
        public async Task<List<Setting>> GetAllSettings()
        {
            lock (_writeLock)
            {
                // The settings reply replaces SensorHub.Settings and is returned through
                // WaitAllSettings, which waits on _modeSemaphore.
                _expectedType = typeof(List<Setting>);
                Transmit(new Packet("get_settings"));
            }
            return await WaitAllSettings();
        }

        private async Task<List<Setting>> WaitAllSettings()
        {
            return await Task.Factory.StartNew(() =>
            {
                // Null on timeout; otherwise the list the receive handler last stored.
                return _modeSemaphore.WaitOne(ACK_WAIT_TIMEOUT) ? _settings : null;
            });
        }

        /// <summary>
        /// Applies all 'set_'-commands
        /// </summary>
        /// <returns></returns>
        public async Task<bool> ApplyAll(string sensorId)
        {
            lock (_writeLock)
            {
                // Sends APPLY_ALL for one sensor id under _writeLock, then waits for its ACK like
                // the other commands.
                Transmit(new Packet(SesProtocolKeywords.APPLY_ALL + " sid=" + sensorId));
            }

            return await WaitAckAsync();
        }
    }
}
