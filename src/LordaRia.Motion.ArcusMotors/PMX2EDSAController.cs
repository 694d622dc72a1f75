/*
 * Drives one controller through the Performax USB library, sending all polls and queued commands
 * from a single worker thread. Connect opens the device at Name's position in the serial-number
 * list and starts Lifecycle. Lifecycle runs Startup once, then repeatedly polls both axes, raises
 * NewRecordReceived and executes the commands queued by Send. Send only appends to the shared
 * command list and blocks until the worker marks the entry executed, so it depends on that worker
 * running. Disconnect pushes shutdown outputs through the same queue, then closes the handle and
 * briefly waits for the worker.
 */
using LORVARA.LordaRia.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace LORVARA.LordaRia.Motion.ArcusMotors
{
    public class PMX2EDSAController : IDisposable
    {
        protected string _Name;

        protected string _Model;

        protected string _FirmwareVersion;

        protected bool _Connected;

        protected PMX2EDSAControllerMotionMode _MotionMode;

        /// <summary>
        /// Native device handle, where IntPtr.Zero means not open. Connect and Disconnect check it
        /// together with Connected to decide whether there is any work to do.
        /// </summary>
        private IntPtr usbHandle;
        /// <summary>
        /// Set only in the constructor, so Startup runs on the first worker cycle of an instance
        /// and is not repeated after a reconnect.
        /// </summary>
        private bool executeStartup;

        internal static readonly byte PERFORMAX_SUPPORTED_DEVICE = 5;
        internal static readonly byte PERFORMAX_RETURN_SERIAL_NUMBER = 0;
        internal static readonly byte PERFORMAX_RETURN_DESCRIPTION = 1;
        internal static readonly byte PERFORMAX_MAX_DEVICE_STRLEN = 255;
        internal static readonly byte INVALID_HANDLE_VALUE = 1;
        /// <summary>
        /// Fixed size of every command buffer and reply buffer; UnmanagedSend rejects commands
        /// longer than this.
        /// </summary>
        internal static readonly byte PERFORMAX_CMD_RESPONSE_LENGTH = 64;

        internal static readonly string BadResponse_Moving = "?Moving";

        /// <summary>
        /// The native functions that return int are treated as having succeeded only when they
        /// return 1.
        /// </summary>
        [DllImport("PerformaxCom.dll")]
        private static extern int fnPerformaxComGetNumDevices(out uint lpwdNumDevices);

        [DllImport("PerformaxCom.dll")]
        private static extern int fnPerformaxComGetProductString(uint dwDeviceNum, out byte lpvDeviceString, uint dwFlags);

        [DllImport("PerformaxCom.dll")]
        private static extern bool fnPerformaxComOpen(uint dwDeviceNum, out IntPtr pHandle);

        [DllImport("PerformaxCom.dll")]
        public static extern bool fnPerformaxComClose(IntPtr pHandle);

        [DllImport("PerformaxCom.dll")]
        public static extern bool fnPerformaxComFlush(IntPtr pHandle);

        [DllImport("PerformaxCom.dll")]
        public static extern bool fnPerformaxComSendRecv(IntPtr pHandle, byte[] wBuffer, uint dwNumBytesToWrite, uint dwNumBytesToRead, out byte rBuffer);

        /// <summary>
        /// Each property has its own lock object. LockCommandQReadWrite guards only the list
        /// reference behind CommandQ, while LockCommandQ is held when adding to the list and while
        /// the worker drains it.
        /// </summary>
        private readonly object LockName = new object();
        private readonly object LockModel = new object();
        private readonly object LockFirmwareVersion = new object();
        private readonly object LockConnected = new object();
        private readonly object LockMotionMode = new object();
        private readonly object LockLifeCycleThread = new object();
        protected Thread _LifeCycleThread = null;
        private readonly object LockCommandQ = new object();
        private readonly object LockCommandQReadWrite = new object();
        private List<CommandWrapper> _CommandQ = new List<CommandWrapper>();

        /// <summary>
        /// Starts disconnected. Id uses Name to find the device index until Startup replaces Name
        /// with the controller's own reply.
        /// </summary>
        public PMX2EDSAController(IExceptionHandler exceptionHandler, string name)
        {
            ExceptionHandler = exceptionHandler;
            Name = name;
            Connected = false;
            usbHandle = IntPtr.Zero;
            executeStartup = true;
        }

        /// <summary>
        /// Disposal only disconnects, which first sends the shutdown outputs if the controller is
        /// still connected.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }

        public IExceptionHandler ExceptionHandler { get; }

        public string Name
        {
            get
            {
                lock (LockName)
                {
                    return _Name;
                }
            }

            protected set
            {
                lock (LockName)
                {
                    _Name = value;
                }
            }
        }

        /// <summary>
        /// Recomputed on every read by enumerating the attached devices and matching Name, so each
        /// read calls the native library and can throw ArcusControllersNotFoundException.
        /// </summary>
        public int Id
        {
            get
            {
                return GetControllerId(Name);
            }
        }

        public string Model
        {
            get
            {
                lock (LockModel)
                {
                    return _Model;
                }
            }

            protected set
            {
                lock (LockModel)
                {
                    _Model = value;
                }
            }
        }

        public string FirmwareVersion
        {
            get
            {
                lock (LockFirmwareVersion)
                {
                    return _FirmwareVersion;
                }
            }

            protected set
            {
                lock (LockFirmwareVersion)
                {
                    _FirmwareVersion = value;
                }
            }
        }

        public bool Connected
        {
            get
            {
                lock (LockConnected)
                {
                    return _Connected;
                }
            }

            protected set
            {
                lock (LockConnected)
                {
                    _Connected = value;
                }
            }
        }

        public PMX2EDSAControllerMotionMode MotionMode
        {
            get
            {
                lock (LockMotionMode)
                {
                    return _MotionMode;
                }
            }

            protected set
            {
                lock (LockMotionMode)
                {
                    _MotionMode = value;
                }
            }
        }

        private Thread LifeCycleThread
        {
            get
            {
                lock (LockLifeCycleThread)
                {
                    return _LifeCycleThread;
                }
            }

            set
            {
                lock (LockLifeCycleThread)
                {
                    _LifeCycleThread = value;
                }
            }
        }

        private List<CommandWrapper> CommandQ
        {
            get
            {
                lock (LockCommandQReadWrite)
                {
                    return _CommandQ;
                }
            }

            set
            {
                lock (LockCommandQReadWrite)
                {
                    _CommandQ = value;
                }
            }
        }

        /// <summary>
        /// Raised on a thread-pool task once per worker cycle. Every raise passes the same args
        /// instance, and the worker keeps overwriting its fields.
        /// </summary>
        public event EventHandler<NewPMX2EDSARecordEventArgs> NewRecordReceived;

        public bool Connect()
        {
            // Returns true without doing anything if a handle is already open or Connected is
            // already set.
            if (usbHandle != IntPtr.Zero || Connected)
            {
                return true;
            }
            // The device number is Name's position in the serial-number list, found
            // case-insensitively; computing it may throw before anything is opened.
            uint id = (uint)Id;
            IntPtr handle = IntPtr.Zero;
            if (fnPerformaxComOpen(id, out handle))
            {
                usbHandle = handle;
                // The handle, the flush and the Connected flag must all be in place before the
                // worker starts, because Lifecycle loops only while Connected and UnmanagedSend
                // refuses to send otherwise.
                fnPerformaxComFlush(usbHandle);
                Connected = true;
                LifeCycleThread = new Thread(Lifecycle) { Name = "Controller " + Name + " Worker Thread" };
                LifeCycleThread.Start();
                return true;
            }
            else
            {
                if (usbHandle != IntPtr.Zero)
                {
                    Disconnect();
                }
                return false;
            }
        }

        public Task<bool> ConnectAsync()
        {
            return Task.Run(() =>
            {
                return Connect();
            });
        }

        public bool Disconnect()
        {
            // Returns true at once when nothing is open. Otherwise it ends by returning Connected,
            // which is false by then.
            if (usbHandle == IntPtr.Zero || !Connected)
            {
                return true;
            }
            // These are queued while Connected is still true, so each Send blocks until the worker
            // has sent it. Clearing Connected first would make each of them return false
            // immediately.
            Send("EO1=0", out string res);
            Send("EO2=0", out res);
            Send("DO1=0", out res);
            Send("DO2=0", out res);
            fnPerformaxComFlush(usbHandle);
            fnPerformaxComClose(usbHandle);
            usbHandle = IntPtr.Zero;
            // Clearing Connected ends the worker's loop after its current cycle.
            Connected = false;
            var start = DateTime.Now;
            // Polls every 50 ms for up to 3 seconds (elapsed milliseconds divided by 1000) while
            // the worker reports ThreadState.Running, then drops the thread reference.
            while (LifeCycleThread.ThreadState == ThreadState.Running && DateTime.Now.Subtract(start).TotalMilliseconds / 1000d < 3)
            {
                Thread.Sleep(50);
            }
            LifeCycleThread = null;
            return Connected;
        }

        public Task<bool> DisconnectAsync()
        {
            return Task.Run(() =>
            {
                return Disconnect();
            });
        }

        /// <summary>
        /// Talks to the device directly and is called only from the worker thread. It throws for
        /// commands over 64 characters, and returns false with an empty reply when not connected or
        /// when the native call fails.
        /// </summary>
        private bool UnmanagedSend(string command, out string response)
        {
            if (command.Length > PERFORMAX_CMD_RESPONSE_LENGTH)
            {
                throw new ArgumentOutOfRangeException("command", "The command length cannot exceed 64 characters");
            }
            if (!Connected)
            {
                response = "";
                return false;
            }
            byte[] CmdByteArray = new byte[PERFORMAX_CMD_RESPONSE_LENGTH];
            byte[] ReplyByteStream = new byte[PERFORMAX_CMD_RESPONSE_LENGTH];
            // Copies the command one character per byte and pads the rest of the 64 bytes with
            // zeros, so a command of exactly 64 characters has no zero terminator. Convert.ToByte
            // throws OverflowException for characters above 255.
            for (int i = 0; i < PERFORMAX_CMD_RESPONSE_LENGTH; i++)
            {
                if (i < command.Length)
                {
                    CmdByteArray[i] = Convert.ToByte(command[i]);
                }
                else
                {
                    CmdByteArray[i] = 0;
                }
            }
            // The reply is received through a reference to the first byte of the 64-byte reply
            // buffer.
            if (fnPerformaxComSendRecv(usbHandle, CmdByteArray, PERFORMAX_CMD_RESPONSE_LENGTH, PERFORMAX_CMD_RESPONSE_LENGTH, out ReplyByteStream[0]))
            {
                // The reply is read up to its first zero byte.
                response = EncodeToString(ReplyByteStream);
                return true;
            }
            else
            {
                response = "";
                return false;
            }
        }

        /// <summary>
        /// Queues the command for the worker, then checks every 50 ms until the worker marks it
        /// executed or the connection drops. Returns true only for a non-empty reply, so a command
        /// whose reply is empty reports false.
        /// </summary>
        public bool Send(string command, out string response)
        {
            if (!Connected)
            {
                response = "";
                return false;
            }
            int id = 0;
            lock (LockCommandQ)
            {
                // The id is the lowest free positive id, and the lookups below rely on it being
                // unique within the list.
                id = CommandQ.AddCommand(new CommandWrapper(command));
            }
            var exe = CommandQ.Find(c => c.Id == id);
            while (!exe.CommandExecuted && Connected)
            {
                Thread.Sleep(50);
            }
            // Collecting the reply lets the worker stop waiting before its 2-second limit and
            // clear the queue.
            response = CommandQ.FetchResponse(id);
            return response != "";
        }

        /// <summary>
        /// Appends the axis enum's name to the command: command "P" with axis X gives "PX".
        /// </summary>
        public bool Send(string command, ArcusAxes axis, out string response)
        {
            command = command + Convert.ToString(axis);
            return Send(command, out response);
        }

        /// <summary>
        /// Builds an assignment: command "EO1" with value "0" gives "EO1=0".
        /// </summary>
        public bool SendWithValue(string command, string value, out string response)
        {
            command = command + "=" + value;
            return Send(command, out response);
        }

        /// <summary>
        /// The axis name goes between the command and the value: command "A", axis X and value "5"
        /// give "AX=5".
        /// </summary>
        public bool SendWithValue(string command, ArcusAxes axis, string value, out string response)
        {
            command = command + Convert.ToString(axis) + "=" + value;
            return Send(command, out response);
        }

        /// <summary>
        /// Worker loop for one connection. Each cycle runs Startup if still pending, polls both
        /// axes and the two outputs, raises the record event, sends and settles the command queue,
        /// then sleeps 20 ms.
        /// </summary>
        private void Lifecycle()
        {
            // One args object and motor list are built once and updated on every cycle. Index 0 is
            // X and index 1 is Y, matching the ax array and the DO1/DO2 reads.
            var args = new NewPMX2EDSARecordEventArgs()
            {
                TimeStamp = DateTime.Now,
                MotorsData = new List<PMX2EDSALinearMotorData>()
                {
                    new PMX2EDSALinearMotorData()
                    { Axis = ArcusAxes.X },
                    new PMX2EDSALinearMotorData()
                    { Axis = ArcusAxes.Y }
                }
            };
            ArcusAxes[] ax = new ArcusAxes[] { args.MotorsData[0].Axis, args.MotorsData[1].Axis };
            string res = "";
            int val = 0;
            var start = DateTime.Now;
            while (Connected)
            {
                if(executeStartup == true)
                    Startup();
                for (int i = 0; i < ax.Length; i++)
                {
                    // A reply is used only when the send succeeds and the reply is non-empty. A
                    // reply that fails to parse leaves the previous value in place.
                    if (UnmanagedSend($"P{ax[i]}", out res) && res != "")
                    {
                        if (int.TryParse(res, out val))
                        {
                            args.MotorsData[i].CurrentPosition = val;
                        }
                        res = "";
                    }
                    if (UnmanagedSend($"PS{ax[i]}", out res) && res != "")
                    {
                        if (int.TryParse(res, out val))
                        {
                            args.MotorsData[i].CurrentSpeed = val;
                        }
                        res = "";
                    }
                    // This query uses the axis's numeric enum value rather than its name, and
                    // Enabled is true only for the exact reply "1".
                    if (UnmanagedSend($"EO{(int)ax[i]}", out res) && res != "")
                    {
                        args.MotorsData[i].Enabled = res == "1";
                        res = "";
                    }
                    if (UnmanagedSend($"MST{ax[i]}", out res) && res != "")
                    {
                        if (int.TryParse(res, out val))
                        {
                            // Bits 0x01, 0x02 and 0x04 each count as motion, and bits 0x10, 0x20
                            // and 0x40 set the forward, backward and home switch flags. A reply of
                            // 18 (0x12) has bits 0x02 and 0x10 set, so IsMoving and
                            // ForwardSwitchHit are true and the other flags are false.
                            bool iscwmoving = Convert.ToBoolean(val & 0x01);
                            bool isccwmoving = Convert.ToBoolean(val & 0x02);
                            bool ishomingmove = Convert.ToBoolean(val & 0x04);
                            args.MotorsData[i].ForwardSwitchHit = Convert.ToBoolean(val & 0x10);
                            args.MotorsData[i].BackwardSwitchHit = Convert.ToBoolean(val & 0x20);
                            args.MotorsData[i].HomeSwitchHit = Convert.ToBoolean(val & 0x40);
                            args.MotorsData[i].IsMoving = iscwmoving || isccwmoving || ishomingmove;
                        }
                        res = "";
                    }
                }
                // Output 1 maps to the first motor and output 2 to the second, and BrakeEngaged is
                // true when the output reads "0". Disconnect's DO1=0 and DO2=0 therefore
                // correspond to engaged brakes.
                if (UnmanagedSend($"DO1", out res) && res != "")
                {
                    args.MotorsData[0].BrakeEngaged = res == "0";
                    res = "";
                }
                if (UnmanagedSend($"DO2", out res) && res != "")
                {
                    args.MotorsData[1].BrakeEngaged = res == "0";
                    res = "";
                }
                // Handlers run on a separate task, so they do not block the loop, but they may
                // read args while the next cycle is overwriting it.
                Task.Run(() =>
                {
                    NewRecordReceived?.Invoke(this, args);
                });
                // LockCommandQ is held for the whole drain, so a Send that tries to add a command
                // in the meantime waits until the queue has been cleared. Commands already queued
                // are sent in list order in one burst.
                lock (LockCommandQ)
                {
                    if (CommandQ.Count > 0)
                    {
                        for (int i = 0; i < CommandQ.Count; i++)
                        {
                            // The send result is ignored. On failure the stored reply is empty,
                            // which makes the waiting Send return false.
                            UnmanagedSend(CommandQ[i].Command, out res);
                            Console.WriteLine("Controller " + Name + " | Command sent: " + CommandQ[i].Command + " | Response: " + res);
                            CommandQ[i].Response = res;
                            CommandQ[i].CommandExecuted = true;
                        }
                        start = DateTime.Now;
                        // Waits up to 2000 ms for every caller to collect its reply. Clear then
                        // discards any entry still uncollected, and the Send waiting on it gets an
                        // empty string.
                        while (CommandQ.FirstOrDefault(c => c.ResponseRetreived == false) != null && DateTime.Now.Subtract(start).TotalMilliseconds < 2000)
                        {
                            Thread.Sleep(50);
                        }
                        CommandQ.Clear();
                    }
                }
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Runs on the worker thread before the first poll. It sends ABS and ignores the reply,
        /// then reads the identity values, overwriting each one only when its query succeeds.
        /// </summary>
        private void Startup()
        {
            UnmanagedSend("ABS", out string res);
            if (UnmanagedSend("DN", out string name))
            {
                // Replacing Name changes what Id matches against on any later Connect.
                Name = name;
            }
            if (UnmanagedSend("ID", out string model))
            {
                Model = model;
            }
            if (UnmanagedSend("MM", out string mm))
            {
                // The reply must parse as a PMX2EDSAControllerMotionMode name or as a numeric
                // value; otherwise MotionMode keeps its previous value.
                if(Enum.TryParse(mm, out PMX2EDSAControllerMotionMode m))
                {
                    MotionMode = m;
                }
            }
            if (UnmanagedSend("VER", out string firm))
            {
                FirmwareVersion = firm;
            }
            executeStartup = false;
        }

        public static int GetTotalConnectedControllers()
        {
            uint NumDevices = 0;
            // Returns the device count when the native call returns 1, including 0 when no device
            // is attached; any other result throws.
            if (fnPerformaxComGetNumDevices(out NumDevices) == 1)
            {
                return (int)NumDevices;
            }
            else
            {
                throw new ArcusControllersNotFoundException("Connection Error");
            }
        }

        /// <summary>
        /// Reads each device's serial-number string by index into one reused 255-byte buffer. A
        /// device whose read fails is left out, which shifts the positions of all later names, and
        /// those positions are what Id uses as device numbers.
        /// </summary>
        public static string[] GetConnectedControllersNames()
        {
            var total = GetTotalConnectedControllers();
            List<string> names = new List<string>();
            byte[] SerialNumber = new byte[PERFORMAX_MAX_DEVICE_STRLEN];
            for (uint i = 0; i < total; i++)
            {
                if (fnPerformaxComGetProductString(i, out SerialNumber[0], PERFORMAX_RETURN_SERIAL_NUMBER) == 1)
                {
                    names.Add(EncodeToString(SerialNumber));
                }
            }
            return names.ToArray();
        }

        public static int GetControllerId(string name)
        {
            var names = GetConnectedControllersNames();
            // Both sides are lowercased, so the match ignores case.
            return LORVARA.LordaRia.Extensions.FindIndex(names, n => n.ToLower() == name.ToLower());
        }

        /// <summary>
        /// Converts the bytes to characters one at a time and stops at the first zero byte: bytes
        /// 65, 66, 0, 67 give "AB". A buffer with no zero byte is converted whole.
        /// </summary>
        internal static string EncodeToString(byte[] b)
        {
            string val = "";
            for (uint i = 0; i < b.Length; i++)
            {
                if (b[i] == 0)
                {
                    break;
                }
                val = val + Convert.ToChar(b[i]).ToString();
            }
            return val;
        }
    }
}
