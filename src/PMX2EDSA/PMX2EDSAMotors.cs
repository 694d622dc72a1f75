using LORVARA.LordaRia.Motion;
using LORVARA.LordaRia.Shared;
using System;
using System.Linq;
using System.Threading;

namespace LORVARA.LordaRia.Motion.ArcusMotors
{
    /// <summary>
    /// Drives one X or Y axis of a PMX2EDSA controller. Position, Speed, limit switches, Enabled
    /// and Moving are never polled here; they change only when the controller raises
    /// NewRecordReceived, so every wait loop in this class depends on records arriving.
    /// </summary>
    public class PMX2EDSALinearMotor : LinearMotor, ILinearMotor
    {
        /// <summary>
        /// Initializes a new instance of this type of motor
        /// </summary>
        /// <param name="exceptionHandler">The IExceptionHandler that will take care of exceptions thrown by this class.</param>
        /// <param name="MMToStepRatio">The ratio from MM to Steps. How many Steps for each MM of motion.</param>
        /// <param name="canMotorMove">A callback that determines whether the motion should occur in the first place.</param>
        /// <param name="axis">The axis this motor is assigned to on the ArcusMotors' PMX2EDSA</param>
        /// <param name="controller">The controller with which this motor communicates.</param>
        /// <param name="gapHomeOrigin">The distance from the homing sensor from the 0 position. Negative numbers mean forward movement from home. Positive numbers mean going back from home towards motor.</param>
        public PMX2EDSALinearMotor(IExceptionHandler exceptionHandler, double MMToStepRatio, CanMotorMoveDelegate canMotorMove, PMX2EDSAController controller, ArcusAxes axis, double gapHomeOrigin, double lowSpeed) : base(exceptionHandler, MMToStepRatio, canMotorMove)
        {
            if (controller == null)
                throw new ArgumentNullException("controller");

            // Only X (1) and Y (2) are accepted. The numeric value is used in EO commands, while
            // motion commands use the enum name, e.g. "EO1" versus "X1000".
            if (axis == ArcusAxes.U || axis == ArcusAxes.Z)
                throw new ArgumentOutOfRangeException("The PMX2EDSA controller only has two axes named X and Y. Please use one of those.");

            this.Axis = axis;
            this.GapHomeOrigin = gapHomeOrigin;
            this.LowSpeed = lowSpeed;

            Controller = controller;
            // The subscription is made once the fields above are set, so a record arriving during
            // construction already finds Axis in place.
            Controller.NewRecordReceived += Controller_NewRecordReceived;
        }



        public PMX2EDSAController Controller { get; protected set; }

        public ArcusAxes Axis { get; }

        /// <summary>
        /// The low speed (in mm/s). This speed should consider the MMToStepRatio at top of this doc.
        /// </summary>
        /// <remarks>Min: 1. Max: 200</remarks>
        public double LowSpeed { get; }

        /// <summary>
        /// The low speed (in Steps/sec). This speed should consider the MMToStepRatio at top of this doc.
        /// </summary>
        /// <remarks>Min: 1. Max: 4000</remarks>
        private double LowSpeedStep
        {
            get
            {
                // Divides rather than multiplies, e.g. LowSpeed 100 with MMToStepRatio 0.5 gives
                // 200. SetMotionParams rounds it to a whole number before sending.
                return LowSpeed / MMToStepRatio;
            }
        }


        /// <summary>
        /// Skips null args and records with no entry for this axis. Every cached field is written
        /// before the event is raised, so subscribers see one consistent record.
        /// </summary>
        protected virtual void Controller_NewRecordReceived(object sender, NewPMX2EDSARecordEventArgs e)
        {
            if (e == null)
                return;

            // If a record holds several entries for the axis, only the first is used.
            var axisData = e.MotorsData.Find(d => d.Axis == this.Axis);

            if (axisData == null)
                return;

            Position = axisData.CurrentPosition;
            Speed = axisData.CurrentSpeed;
            BackwardsLS = axisData.BackwardSwitchHit;
            ForwardLS = axisData.ForwardSwitchHit;
            OriginS = axisData.HomeSwitchHit;
            Enabled = axisData.Enabled;
            Moving = axisData.IsMoving;            

            OnNewMotorDataReceived(this, EventArgs.Empty);
        }

        /// <summary>
        /// Disables the motor
        /// </summary>
        public override void Disable()
        {
            Controller.SendWithValue(string.Format("EO{0}", (int)Axis), "0", out string response
                );
        }

        /// <summary>
        /// Enables the motor
        /// </summary>
        public override void Enable()
        {
            Controller.SendWithValue(string.Format("EO{0}", (int)Axis), "1", out string response);
            
        }


        /// <summary>
        /// Resets the Motor Driver
        /// </summary>
        public override void Reset()
        {
            Controller.Send("CLR", Axis, out string response);
        }

        /// <summary>
        /// Performs the tasks necessary before the motion can start.
        /// This is an internal method and normally will not be called by the end user.
        /// Override this method to define some actions, such as Activating a Brake, before the motion occurs.
        /// </summary>
        public override void BeginMotion()
        {
            if (!Busy) Busy = true;
        }

        /// <summary>
        /// Performs the tasks necessary after the motion is completed.
        /// This is an internal method and normally will not be called by the end user.
        /// Override this method to define some actions, such as Deactivating a Brake, after the motion completes.
        /// </summary>
        public override void CompleteMotion()
        {
            // Every stop, calibration and brake sequence ends with the drive disabled. Motion
            // methods re-enable it on their next call through the !Enabled check.
            Busy = false;

            Disable();         
        }

        /// <summary>
        /// Stops the motor's motion.
        /// </summary>
        /// <remarks>
        /// This method will wait for this.Moving == false before updating this.Busy and returning.
        /// Recurrent calls to this named method can potentially cause a deadlock in your routine.
        /// </remarks>
        public override void Stop()
        {
            // The flag is raised before ABORT so that the entry guards and WaitForMotionCompleted
            // bail out while the axis decelerates.
            this.StopRequested = true;
            if (Controller.Send("ABORT", Axis, out string response)) // stop the motion for the axis
            {
                // The flag stays set during this second, so concurrent waits return false. If the
                // send fails, the flag stays true and CompleteMotion is not called.
                Thread.Sleep(1000);
                this.StopRequested = false;
                CompleteMotion();
            }
        }


        /// <summary>
        /// Stops the motor's motion immediately.
        /// </summary>
        /// <remarks>
        /// This method will return right after sending the command to the motor's driver.
        /// </remarks>
        public override void StopImmediate()
        {
            // The flag is raised and cleared around the send only. CompleteMotion runs whether or
            // not ABORT was sent.
            this.StopRequested = true;
            Controller.Send("ABORT", Axis, out string response);

            // sets flag to know it has stopped
            this.StopRequested = false;
            CompleteMotion();
        }


        /// <summary>
        /// Sends one move and returns without waiting for it to finish. Failures reach
        /// ExceptionHandler instead of the caller, and Busy stays true until CompleteMotion runs.
        /// </summary>
        public override void GoToAbsoluteImmediate(int steps, uint speed, uint acceleration, uint deceleration)
        {
            if (!CanMotorMove() || StopRequested)
                return;

            if (!Enabled)
            {
                Enable();
            }

            if (!Busy) Busy = true;
            try
            {                              

                // Set Motion Parameters
                // It sets them according to default if no parameters passed
                // It sets them for next motion only
                SetMotionParams((int)speed, (int)acceleration, (int)deceleration); // speed and acc and dec already in steps!

                // Up to three attempts. A failed send stops at once. A BadResponse_Moving reply
                // sends an ABORT with no axis argument, then waits 200 ms before the next attempt.
                int retries = 0;
                bool sent = false;
                string resp = "";

                switch (Controller.MotionMode)
                {
                    case PMX2EDSAControllerMotionMode.ABS:
                        while (resp != "OK" && retries < 3)
                        {
                            sent = Controller.Send(string.Format("{0}{1}", Axis, steps), out resp);

                            if (!sent)
                            {
                                Console.WriteLine(string.Format("Command sent {0}{1} | FAILED | Response: {2}", Axis, steps, resp));
                                break;
                            }

                            if (resp != "OK")
                            {
                                if (resp == PMX2EDSAController.BadResponse_Moving)
                                {
                                    Controller.Send("ABORT", out string abortResp);
                                }

                                Thread.Sleep(200);
                                retries++;
                            }
                        }

                        // retry limit exceeded
                        if (retries > 3 || resp != "OK")
                        {
                            // Also reached when the send itself failed, because resp is then not
                            // "OK". It is caught below and handed to ExceptionHandler.
                            throw new Exception("FAILED RETRY PATTERN");
                        }
                        break;
                    case PMX2EDSAControllerMotionMode.INC:
                        
                        // USES DIFFERENTIAL TO DEFINE INCREMENTAL MODE   calc          =     steps - position
                        while (resp != "OK" && retries < 3)
                        {
                            // INC mode expects a delta, so the target is converted, e.g. steps
                            // 1500 at Position 1000 sends "X500". The delta is recomputed on each
                            // retry from the latest record.
                            sent = Controller.Send(string.Format("{0}{1}", Axis, (steps - Position)), out resp);

                            if (!sent)
                            {
                                Console.WriteLine(string.Format("Command sent {0}{1} | FAILED | Response: {2}", Axis, (steps - Position), resp));
                                break;
                            }

                            if (resp != "OK")
                            {
                                if (resp == PMX2EDSAController.BadResponse_Moving)
                                {
                                    Controller.Send("ABORT", out string abortResp);
                                }

                                Thread.Sleep(200);
                                retries++;
                            }
                        }

                        // retry limit exceeded
                        if (retries > 3 || resp != "OK")
                        {
                            throw new Exception("FAILED RETRY PATTERN");
                        }
                        break;
                }

            }
            catch (Exception e)
            {
                ExceptionHandler.Handle(e);
            }
        }


        public override void GoToRelativeImmediate(int steps, uint speed, uint acceleration, uint deceleration)
        {
            // The target is resolved against the cached Position, e.g. Position 200 with steps -50
            // gives 150. In INC mode that is turned back into a delta of -50, provided Position
            // has not changed meanwhile.
            GoToAbsoluteImmediate(Position + steps, speed, acceleration, deceleration);
        }


        /// <summary>
        /// Jogs the motor constantly at a given speed.
        /// </summary>
        /// <param name="speed">The speed of the Jogging, in steps per second. Use a negative speed to jog in the opposite direction.</param>
        /// <param name="acceleration">The absoluteValue of the acceleration of the Jogging, in steps per second per second.</param>
        public override void Jog(int speed, uint acceleration)
        {            
            if (!CanMotorMove() || StopRequested)
                return;

            // A zero speed becomes the positive default, so a zero request jogs forward.
            if (speed == 0)
            {
                speed = ConvertToSteps(DefaultSpeed);
            }

            if (acceleration == 0)
            {
                acceleration = (uint)ConvertToSteps(DefaultAcceleration);
            }             

            try
            {
                if (!Enabled)
                {
                    Enable();
                }

                int retries = 0;
                // HSPD receives only the magnitude; direction is carried solely by the J+ or J-
                // suffix.
                int speedAbs = Math.Abs(speed);


                bool sent = false;
                string resp = "";

                SetMotionParams(speedAbs, (int)acceleration, (int)acceleration);
                if (speed < 0)
                {
                    while (resp != "OK" && retries < 3)
                    {
                        sent = Controller.Send(string.Format("J{0}-", Axis), out resp);

                        if (!sent)
                        {
                            Console.WriteLine(string.Format("Command sent J{0}- | FAILED | Response: {1}", Axis, resp));
                            break;
                        }

                        if (resp != "OK")
                        {
                            if (resp == PMX2EDSAController.BadResponse_Moving)
                            {                               
                                Controller.Send("ABORT", out string abortResp);
                            }

                            Thread.Sleep(200);
                            retries++;
                        }
                    }

                    // retry limit exceeded
                    if (retries > 3 || resp != "OK")
                    {
                        throw new Exception("FAILED RETRY PATTERN");
                    }
                }
                else // speed > 0
                {
                    while (resp != "OK" && retries < 3)
                    {
                        sent = Controller.Send(string.Format("J{0}+", Axis), out resp);

                        if (!sent)
                        {
                            Console.WriteLine(string.Format("Command sent J{0}+ | FAILED | Response: {1}", Axis, resp));
                            break;
                        }

                        if (resp != "OK")
                        {
                            if (resp == PMX2EDSAController.BadResponse_Moving)
                            {
                                Controller.Send("ABORT", out string abortResp);
                            }

                            Thread.Sleep(200);
                            retries++;
                        }
                    }

                    // retry limit exceeded
                    if (retries > 3 || resp != "OK")
                    {
                        throw new Exception("FAILED RETRY PATTERN");
                    }
                }

                // The drive may report the jog as performed without promptly flagging the axis as "Moving", so the wait is limited in time
                if (resp == "OK")
                {
                    // Waits until Moving turns true, up to 3000 ms at 50 ms polls, and returns
                    // quietly on timeout. Without this, a following WaitForMotionCompleted could
                    // see the stale Moving == false and return before the jog starts.
                    DateTime d = DateTime.Now;
                    // expects while moving
                    while (true) 
                    {
                        if (Moving)
                            break;

                        if (DateTime.Now.Subtract(d).TotalMilliseconds >= 3000)
                            break;

                        // delay
                        Thread.Sleep(50);
                    }
                }                    
                   
            }
            catch (Exception e)
            {
                ExceptionHandler.Handle(e);
            }
        }

        /// <summary>
        /// Tries to find the origin of the coordinates, with the given parameters.
        /// </summary>
        /// <param name="parameters">Whatever parameters are needed to determine the origin. Can be an empty array.</param>
        /// <remarks>This method blocks the user interface. Use with CAUTION.</remarks>
        public override void Calibrate(params int[] parameters)
        {
            

            // Order: back off, search home, move GapHomeOrigin, disable, then write position 0.
            // The origin is therefore written with the drive disabled.
            if (!CanMotorMove() || StopRequested)
                return;

            if (!Enabled)
            {
                Enable();
            }


            // These starting values are overwritten on every path below.
            uint backSpeed = 1;                
            uint homeSensorSpeed = 1;
            uint backAcceleration = 1;
            uint homeSensorAcceleration = 1;

            // Only an explicit null lands here. Calling with no arguments passes an empty array,
            // which takes the default case.
            if (parameters == null)
            {
                // Truncated to uint, e.g. DefaultSpeed 50 with MMToStepRatio 0.5 gives 100. A
                // result of 0 is replaced again in GoToHomeSensor and later in SetMotionParams.
                backSpeed = (uint)(DefaultSpeed / MMToStepRatio);                
                homeSensorSpeed = (uint)(DefaultSpeed / MMToStepRatio);
                backAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                homeSensorAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
            }
            else
            {
                //  Usage: {backSpeed | backSpeed, homeSensorSpeed | backSpeed, homeSensorSpeed, backAcceleration | backSpeed, homeSensorSpeed, backAcceleration, homeSensorAcceleration}
                switch (parameters?.Length)
                {
                    case 4:
                        // Negative values are folded to their magnitude because direction is fixed
                        // by GoToHomeSensor. int.MinValue makes Math.Abs throw OverflowException,
                        // and this method does not catch it.
                        backSpeed = (uint)Math.Abs(parameters[0]);                        
                        homeSensorSpeed = (uint)Math.Abs(parameters[1]);
                        backAcceleration = (uint)Math.Abs(parameters[2]);
                        homeSensorAcceleration = (uint)Math.Abs(parameters[3]);
                        break;
                    case 3:
                        backSpeed = (uint)Math.Abs(parameters[0]);
                        homeSensorSpeed = (uint)Math.Abs(parameters[1]);
                        backAcceleration = (uint)Math.Abs(parameters[2]);
                        homeSensorAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                        break;
                    case 2:
                        backSpeed = (uint)Math.Abs(parameters[0]);
                        homeSensorSpeed = (uint)Math.Abs(parameters[1]);
                        backAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                        homeSensorAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                        break;
                    case 1:
                        backSpeed = (uint)Math.Abs(parameters[0]);                        
                        homeSensorSpeed = (uint)(DefaultSpeed / MMToStepRatio);
                        backAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                        homeSensorAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                        break;
                    default:
                        backSpeed = (uint)(DefaultSpeed / MMToStepRatio);                        
                        homeSensorSpeed = (uint)(DefaultSpeed / MMToStepRatio);
                        backAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                        homeSensorAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                        break;
                }
            }
                                           
            // Synchronous movement to reach Origin            
            GoToHomeSensor(backSpeed, homeSensorSpeed, backAcceleration, homeSensorAcceleration);
                        

            // caution: guardian of the apocalypse!
            if (!CanMotorMove() || StopRequested)
            {
                // On cancel, SetOrigin is skipped and Calibrated is left as it was.
                CompleteMotion();
                return;
            }
                
            // If Motion got canceled, dont simulate gap from 0 position since it is outside the scene borders
            // Simulates a gap from the zero position/sensor
            
            GoToRelativeMM(GapHomeOrigin);
            // The result is ignored. A stop during this move is still honoured, because SetOrigin
            // checks StopRequested.
            WaitForMotionCompleted();


            CompleteMotion();

            // Sets the origin of the coordinates
            SetOrigin();
        }


        public override void ChangeSpeed(int speed)
        {            
            // SSPDM is written before SSPD on every call. Speed is sent as given, with no
            // conversion and no response check.
            Controller.SendWithValue("SSPDM", Axis, "3", out string resp);
            Controller.SendWithValue("SSPD", Axis, speed.ToString(), out resp);                        
        }

        /// <summary>
        /// Sets the origin of the coordinates
        /// This forces the current motor and internal's current position to be 0
        /// </summary>
        protected void SetOrigin()
        {
            // Calibrated becomes true as soon as P=0 has been sent; the reply is not checked.
            if (!StopRequested)
            {
                Controller.SendWithValue("P", Axis, "0", out string response);

                Calibrated = true;
            }
        }

        /// <summary>
        /// Two phases: jog backwards at backSpeed until the motion ends, then the HL+ search at
        /// homeSensorSpeed. SetMotionParams also writes LSPD from LowSpeed before the search.
        /// </summary>
        protected virtual void GoToHomeSensor(uint backSpeed, uint homeSensorSpeed, uint backAcceleration, uint homeSensorAcceleration)
        {
            if (!CanMotorMove() || StopRequested)
                return;
            else if (!StopRequested)
            {
                if (!Enabled)
                {
                    Enable();
                }

                if (backSpeed == 0)
                {
                    backSpeed = (uint)(DefaultSpeed / MMToStepRatio);
                }

                if (homeSensorSpeed == 0)
                {
                    homeSensorSpeed = (uint)(DefaultSpeed / MMToStepRatio);
                }

                if (backAcceleration == 0)
                {
                    backAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                }

                if (homeSensorAcceleration == 0)
                {
                    homeSensorAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                }

                if (!Busy) Busy = true;

                // Jog blocks until Moving is reported, so the following wait covers the whole
                // back-off.
                Jog(-(int)backSpeed, backAcceleration);

                // caution: guardian of the apocalypse!
                if (!WaitForMotionCompleted() || !CanMotorMove())
                    return;

                try
                {
                    SetMotionParams((int)homeSensorSpeed, (int)homeSensorAcceleration, (int)homeSensorAcceleration);

                    // For example, "HLX+". The response is not checked, and the 500 ms delay in
                    // WaitForMotionCompleted is what lets Moving turn true before polling starts.
                    Controller.Send(string.Format("HL{0}+", Axis), out string response);

                    WaitForMotionCompleted();
                }
                catch (Exception e)
                {
                    ExceptionHandler?.Handle(e);
                }
            }
        }


        /// <summary>
        /// Returns true only after Moving is seen false with no stop pending, and blocks at least
        /// 750 ms in that case. Any exception, including a thread interrupt, yields false.
        /// </summary>
        public override bool WaitForMotionCompleted()
        {
            // caution: guardian of the apocalypse!
            if (!CanMotorMove())
                return false;

            try
            {
                // delay
                Thread.Sleep(500);

                // sync wait
                while (Moving && !StopRequested)
                {
                    Thread.Sleep(25);
                }

                if (StopRequested)
                    return false;

                // delay
                Thread.Sleep(250);

                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// -1 and 0 both mean default; other negative values are sent unchanged. Failed or non-OK
        /// replies are only logged and never thrown.
        /// </summary>
        protected void SetMotionParams(int speed = -1, int acceleration = -1, int deceleration = -1)
        {            
            if (speed == -1 || speed == 0) // 0 would be too low
                speed = ConvertToSteps(DefaultSpeed);

            if (acceleration == -1 || acceleration == 0)
                acceleration = ConvertToSteps(DefaultAcceleration);

            if (deceleration == -1 || deceleration == 0)
                deceleration = ConvertToSteps(DefaultDeceleration);


            bool sent = false;
            string resp = "";

            // Setting low speed for the home sensor search
            sent = Controller.SendWithValue(string.Format("LSPD{0}", Axis), LowSpeedStep.ToString("0"), out resp);
            if (!sent || resp != "OK")
                Console.WriteLine(string.Format("Command sent: LSPD{0}={1} | Unexpected response: {2}", Axis, LowSpeedStep.ToString("0"), resp));


            // Speed has to be set before acceleration and deceleration
            // Write Speed
            sent = Controller.SendWithValue(string.Format("HSPD{0}", Axis), string.Format("{0}", speed), out resp);
            if (!sent || resp != "OK")
                Console.WriteLine(string.Format("Command sent: HSPD{0}={1} | Unexpected response: {2}", Axis, speed, resp));

            // Write Acceleration ( HIGH SPEED )
            if (acceleration != 0)
            {
                // acceleration(steps) = speed / acceleration (s)                
                int acc = (int)(((double)speed / (double)acceleration) * 1000d);
                // The rate becomes a ramp time in ms, e.g. speed 2000 with acceleration 10000
                // gives 200. Values below 1 truncate to 0 and are clamped to 1, e.g. 5 / 10000 *
                // 1000 = 0.5.
                if (acc == 0)
                    acc = 1;
                sent = Controller.SendWithValue(string.Format("ACC{0}", Axis), string.Format("{0}", acc), out resp);
                if (!sent || resp != "OK")
                    Console.WriteLine(string.Format("Command sent: ACC{0}={1} | Unexpected response: {2}", Axis, acc, resp));

                // Stores the requested rate in steps/s², not the ms value sent.
                this.Acceleration = acceleration;
            }

            // Write Deceleration ( HIGH SPEED )
            if (deceleration != 0)
            {
                // acceleration(steps) = speed / acceleration (s)
                int dec = (int)(((double)speed / (double)deceleration) * 1000d);
                // Same conversion and clamp as ACC, e.g. speed 2000 with deceleration 4000 gives
                // 500.
                if (dec == 0)
                    dec = 1;
                sent = Controller.SendWithValue(string.Format("DEC{0}", Axis), string.Format("{0}", dec), out resp);
                if (!sent || resp != "OK")
                    Console.WriteLine(string.Format("Command sent: DEC{0}={1} | Unexpected response: {2}", Axis, dec, resp));
            }
        }
    }
}
