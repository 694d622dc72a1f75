/*
 * Drives the X and Y axes of one PMX2EDSA controller as a single linear motor. X is the reference
 * axis, and every X step target is mirrored onto Y through millimetres, so one interpolated
 * "I{x}:{y}" command moves both axes the same distance. Status records raised by the controller
 * feed Position, Speed, the switch flags, Enabled and Moving. The wait loops poll these values
 * while motion commands are sent. Calibration runs in a fixed order: jog back, seek home, move by
 * the gap offset, wait, disable, then zero both axes. Commands that return a failure or a non-OK
 * reply are retried, logged or passed to ExceptionHandler; they are not thrown to callers.
 */
#region usings

using LORVARA.LordaRia.Shared;
using System;
using System.Threading;

#endregion

namespace LORVARA.LordaRia.Motion.ArcusMotors
{
    /// <summary>
    /// Tells whether motion is allowed right now. Every move method and WaitForMotionCompleted
    /// checks it first and returns early when it yields false.
    /// </summary>
    public delegate bool CanMotorMoveDelegate();

    /// <seealso cref="LinearMotor" />
    public class PMX2EDSAInterpolatedLinearMotors : LinearMotor
    {
        #region Constructors

        /// <summary>
        /// Only the X ratio goes to the base class, so base conversions such as ConvertToSteps and
        /// MMToStepRatio work in X steps. Y has its own ratio and conversion methods here.
        /// </summary>
        public PMX2EDSAInterpolatedLinearMotors(IExceptionHandler exceptionHandler, CanMotorMoveDelegate canMotorMove,
            PMX2EDSAController controller, 
            double MMToStepRatioX, double MMToStepRatioY, double GapHomeOriginX, double GapHomeOriginY, double lowSpeed)
            : base(exceptionHandler, MMToStepRatioX, canMotorMove)
        {
            Controller = controller ?? throw new ArgumentNullException("controller");
            this.MMToStepRatioX = MMToStepRatioX;

            // A zero Y ratio would make ConvertToStepsY and LowSpeedStepY divide by zero. The
            // constructor rejects it before any conversion can run.
            if (MMToStepRatioY == 0)
            {
                throw new ArgumentOutOfRangeException("MMToStepRatio", "The mm to step ratio for the Y motor cannot be zero");
            }

            this.MMToStepRatioY = MMToStepRatioY;
            // The base GapHomeOrigin receives the X offset, the same value kept in GapHomeOriginX.
            GapHomeOrigin = GapHomeOriginX;
            this.GapHomeOriginX = GapHomeOriginX;
            this.GapHomeOriginY = GapHomeOriginY;
            LowSpeed = lowSpeed;

            // After this subscription, every record from the controller refreshes this motor's
            // state. The wait loops depend on that, because they only read Moving and never query
            // the controller.
            Controller.NewRecordReceived += Controller_NewRecordReceived;
        }

        #endregion Constructors

        #region Properties

        public PMX2EDSAController Controller { get; protected set; }

        /// <summary>
        /// Millimetres per X step: conversions to steps divide by it, and ConvertToMMY-style
        /// conversions multiply by it.
        /// </summary>
        public double MMToStepRatioX { get; protected set; }

        public double MMToStepRatioY { get; protected set; }

        /// <summary>
        /// Offsets in millimetres that GoToGapHomeOrigin adds after the home switch is found. The
        /// point reached there becomes the new zero once SetOrigin runs.
        /// </summary>
        public double GapHomeOriginX { get; }
        public double GapHomeOriginY { get; }

        /// <summary>
        /// Low speed in millimetres. It is sent to the controller as LSPD in X steps through
        /// LowSpeedStepX.
        /// </summary>
        public double LowSpeed { get; }

        /// <summary>
        /// Set only from the Y record. The combined Moving flag also includes Y, so waits cover
        /// both axes.
        /// </summary>
        public bool YMoving { get; protected set; }

        /// <summary>
        /// For example, a LowSpeed of 5 with an X ratio of 0.01 gives 500, which SetMotionParams
        /// sends as "500".
        /// </summary>
        private double LowSpeedStepX
        {
            get
            {
                return LowSpeed / MMToStepRatioX;
            }
        }

        private double LowSpeedStepY
        {
            get
            {
                return LowSpeed / MMToStepRatioY;
            }
        }

        #endregion Properties

        #region IMotor Members

        /// <summary>
        /// Runs on every controller record. It copies X position, speed and switches into the base
        /// state, then raises OnNewMotorDataReceived once all of them are updated.
        /// </summary>
        protected virtual void Controller_NewRecordReceived(object sender, NewPMX2EDSARecordEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            var XMotorData = e.MotorsData.Find(d => d.Axis == ArcusAxes.X);
            // A record without X data is ignored completely, so the previous state, including
            // Moving, stays as it was.
            if (XMotorData == null)
            {
                return;
            }

            Position = XMotorData.CurrentPosition;
            Speed = XMotorData.CurrentSpeed;
            BackwardsLS = XMotorData.BackwardSwitchHit;
            ForwardLS = XMotorData.ForwardSwitchHit;
            OriginS = XMotorData.HomeSwitchHit;

            var YMotorData = e.MotorsData.Find(d => d.Axis == ArcusAxes.Y);
            YMoving = YMotorData.IsMoving;

            // The motor counts as enabled or moving if either axis is. A wait therefore lasts
            // until X and Y have both stopped.
            Enabled = XMotorData.Enabled || YMotorData.Enabled;
            Moving = XMotorData.IsMoving || YMotorData.IsMoving;

            OnNewMotorDataReceived(this, EventArgs.Empty);
        }

        /// <summary>
        /// Enable and Disable write different values to the same EO setting. The reply is
        /// discarded.
        /// </summary>
        public override void Disable()
        {
            Controller.SendWithValue("EO", "0", out string str);
        }

        public override void Enable()
        {
            Controller.SendWithValue("EO", "3", out string str);
        }

        /// <summary>
        /// Both axes get their clear command in turn. Neither result is checked.
        /// </summary>
        public override void Reset()
        {
            Controller.Send("CLRX", out string str);
            Controller.Send("CLRY", out str);
        }

        /// <inheritdoc />
        public override void BeginMotion()
        {
            // Only sets the flag. Busy is cleared by CompleteMotion.
            if (!Busy) Busy = true;
        }

        /// <inheritdoc />
        public override void CompleteMotion()
        {
            // Each finished motion also disables the drive. The next move therefore re-enables it
            // through its own Enabled check.
            Busy = false;
            Disable();
        }

        /// <inheritdoc />
        public override void Stop()
        {
            // While this flag is set, WaitForMotionCompleted exits its loop and returns false, and
            // new moves return at their StopRequested check.
            StopRequested = true;
            // If sending ABORT reports failure, the flag stays set and CompleteMotion is not
            // called. Later move calls keep returning early until the flag is cleared.
            if(Controller.Send("ABORT", out string str))
            {
                // Gives the axes a second to stop before the flag is cleared and the drive is
                // disabled.
                Thread.Sleep(1000);
                StopRequested = false;
                CompleteMotion();
            }
            
        }

        public override void StopImmediate()
        {
            // The flag is set only for the duration of the ABORT send. The result of the send is
            // ignored, and the method then completes the motion without waiting.
            StopRequested = true;
            Controller.Send("ABORT", out string str);
            StopRequested = false;
            CompleteMotion();
        }

        /// <inheritdoc />
        public override void GoToAbsoluteImmediate(int steps, uint speed, uint acceleration, uint deceleration)
        {
            // Moves are skipped silently when motion is not allowed or a stop is pending. Busy is
            // not set in that case.
            if (!CanMotorMove.Invoke()) return;
            if (StopRequested) return;

            if (!Enabled)
            {
                Enable();
            }

            if (!Busy) Busy = true;

            try
            {
                // Speed, acceleration and deceleration are pushed first, so the interpolated move
                // uses them. Values of zero fall back to the defaults in SetMotionParams.
                SetMotionParams((int)speed, (int)acceleration, (int)deceleration);

                int retryCount = 0;
                bool res = false;
                string sResponse = "";

                // The X target is turned into millimetres with the base conversion and then into Y
                // steps. For example, if 1000 X steps are 10 mm and the Y ratio is 0.02, Y gets
                // 500 steps.
                var stepsY = ConvertToStepsY(ConvertToMM(steps));
                // The current Y position is derived from the X Position in the same way, not from
                // the Y record.
                var positionY = ConvertToStepsY(ConvertToMM(Position));

                // In ABS mode the command carries target positions. In INC mode it carries the
                // distance from the current position.
                switch (Controller.MotionMode)
                {
                    case PMX2EDSAControllerMotionMode.ABS:
                        {
                            // At most three attempts are made. A reply of OK ends the loop at
                            // once.
                            while (sResponse != "OK" && retryCount < 3)
                            {
                                res = Controller.Send($"I{steps}:{stepsY}", out sResponse);

                                // A failed send leaves the loop at once. sResponse is then not OK,
                                // so the check below throws.
                                if (!res)
                                {
                                    Console.WriteLine($"Command sent I{steps}:{stepsY} | FAILED | Response: {sResponse}");
                                    break;
                                }

                                if (sResponse != "OK")
                                {
                                    // If the controller reports it is still moving, that motion is
                                    // aborted before the 200 ms pause and the next attempt.
                                    if (sResponse == PMX2EDSAController.BadResponse_Moving)
                                    {
                                        Controller.Send("ABORT", out string str);
                                    }

                                    Thread.Sleep(200);
                                    retryCount++;
                                }
                            }

                            // Reached after three non-OK replies or a failed send. The exception
                            // is caught below and handed to ExceptionHandler, and Busy stays set.
                            if (retryCount > 3 || sResponse != "OK")
                            {
                                throw new Exception($"FAILED RETRY PATTERN");
                            }

                            break;
                        }
                    case PMX2EDSAControllerMotionMode.INC:
                        {
                            while (sResponse != "OK" && retryCount < 3)
                            {
                                // For example, a target of 1500 with Position 1000 sends 500 X
                                // steps, and Y gets the matching difference of its derived values.
                                res = Controller.Send($"I{steps - Position}:{stepsY - positionY}", out sResponse);

                                if (!res)
                                {
                                    Console.WriteLine($"Command sent I{steps - Position}:{stepsY - positionY} | FAILED | Response: {sResponse}");
                                    break;
                                }

                                if (sResponse != "OK")
                                {
                                    if (sResponse == PMX2EDSAController.BadResponse_Moving)
                                    {
                                        Controller.Send("ABORT", out string str);
                                    }

                                    Thread.Sleep(200);
                                    retryCount++;
                                }
                            }

                            if (retryCount > 3 || sResponse != "OK")
                            {
                                throw new Exception($"FAILED RETRY PATTERN");
                            }

                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <inheritdoc />
        public override void GoToRelativeImmediate(int steps, uint speed, uint acceleration, uint deceleration)
        {
            // Relative moves are measured from the last X position reported by a controller
            // record.
            GoToAbsoluteImmediate(Position + steps, speed, acceleration, deceleration);
        }

        /// <inheritdoc />
        public override void Jog(int speed, uint acceleration)
        {
            if (!CanMotorMove.Invoke()) return;
            if (StopRequested) return;

            // A zero speed becomes the default and jogs in the positive direction, because the
            // sign check below only treats negative values as backward.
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

                int retryCount = 0;
                int jogSpeed = Math.Abs(speed);
                bool res = false;
                string sResponse = "";

                // The jog uses the absolute speed, and acceleration is used for both ramp-up and
                // ramp-down. Unlike the positioning moves, Jog does not set Busy.
                SetMotionParams(jogSpeed, (int)acceleration, (int)acceleration);

                // The sign of speed picks the direction, and each direction has the same retry
                // pattern as the positioning commands.
                if (speed < 0) //JOG-
                {
                    while (sResponse != "OK" && retryCount < 3)
                    {
                        res = Controller.Send("J-", out sResponse);

                        if (!res)
                        {
                            Console.WriteLine("Command sent J- | FAILED | Response: " + sResponse);
                            break;
                        }

                        if (sResponse != "OK")
                        {
                            if (sResponse == PMX2EDSAController.BadResponse_Moving)
                            {
                                Controller.Send("ABORT", out string str);
                            }

                            Thread.Sleep(200);
                            retryCount++;
                        }
                    }

                    if (retryCount > 3 || sResponse != "OK")
                    {
                        throw new Exception($"FAILED RETRY PATTERN");
                    }
                }
                else //JOG+
                {
                    while (sResponse != "OK" && retryCount < 3)
                    {
                        res = Controller.Send("J+", out sResponse);

                        if (!res)
                        {
                            Console.WriteLine("Command sent J+ | FAILED | Response: " + sResponse);
                            break;
                        }

                        if (sResponse != "OK")
                        {
                            if (sResponse == PMX2EDSAController.BadResponse_Moving)
                            {
                                Controller.Send("ABORT", out string str);
                            }

                            Thread.Sleep(200);
                            retryCount++;
                        }
                    }

                    if (retryCount > 3 || sResponse != "OK")
                    {
                        throw new Exception($"FAILED RETRY PATTERN");
                    }
                }

                if (sResponse == "OK")
                {
                    DateTime now = DateTime.Now;

                    // Waits up to 3000 ms, checking every 50 ms, until a record reports motion. A
                    // following WaitForMotionCompleted, as in GoToHomeSensor, would otherwise see
                    // Moving still false and return before the jog has started.
                    while (!Moving && DateTime.Now.Subtract(now).TotalMilliseconds < 3000)
                    {
                        Thread.Sleep(50);
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <inheritdoc />
        public override void Calibrate(params int[] parameters)
        {
            if (!CanMotorMove.Invoke()) return;
            if (StopRequested) return;
            if (!Enabled)
            {
                Enable();
            }

            uint backSpeed = 1;
            uint homeSensorSpeed = 1;
            uint backAcceleration = 1;
            uint homeSensorAcceleration = 1;

            // Parameters are read in order: back speed, home sensor speed, back acceleration, home
            // sensor acceleration. Any that are missing get the default speed or acceleration
            // divided by the base MMToStepRatio.
            if (parameters == null || parameters.Length == 0)
            {
                backSpeed = (uint)(DefaultSpeed / MMToStepRatio);
                homeSensorSpeed = (uint)(DefaultSpeed / MMToStepRatio);
                backAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                homeSensorAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
            }
            else
            {
                // Case 0 is never reached, because empty arrays are handled above. More than four
                // values are all ignored and replaced by defaults.
                switch (parameters?.Length)
                {
                    case 0:
                        break;

                    // Negative values are made positive. For example, {-200, 50} gives a back
                    // speed of 200, a home sensor speed of 50, and default accelerations.
                    case 1:
                        backSpeed = (uint)(Math.Abs(parameters[0]));
                        homeSensorSpeed = (uint)(DefaultSpeed / MMToStepRatio);
                        backAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                        homeSensorAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                        break;

                    case 2:
                        backSpeed = (uint)(Math.Abs(parameters[0]));
                        homeSensorSpeed = (uint)(Math.Abs(parameters[1]));
                        backAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                        homeSensorAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                        break;

                    case 3:
                        backSpeed = (uint)(Math.Abs(parameters[0]));
                        homeSensorSpeed = (uint)(Math.Abs(parameters[1]));
                        backAcceleration = (uint)(Math.Abs(parameters[2]));
                        homeSensorAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                        break;

                    case 4:
                        backSpeed = (uint)(Math.Abs(parameters[0]));
                        homeSensorSpeed = (uint)(Math.Abs(parameters[1]));
                        backAcceleration = (uint)(Math.Abs(parameters[2]));
                        homeSensorAcceleration = (uint)(Math.Abs(parameters[3]));
                        break;

                    default:
                        backSpeed = (uint)(DefaultSpeed / MMToStepRatio);
                        homeSensorSpeed = (uint)(DefaultSpeed / MMToStepRatio);
                        backAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                        homeSensorAcceleration = (uint)(DefaultAcceleration / MMToStepRatio);
                        break;
                }
            }

            // GoToHomeSensor returns without error on a stop or when motion is blocked. This
            // method therefore checks again before moving on.
            GoToHomeSensor(backSpeed, homeSensorSpeed, backAcceleration, homeSensorAcceleration);

            if (!CanMotorMove.Invoke() || StopRequested)
            {
                CompleteMotion();
                return;
            }

            // The gap move starts from wherever homing left the axes. Its target is the current
            // position plus the gap offsets.
            GoToGapHomeOrigin();

            // Waits for the gap move to finish before the drive is disabled and the position is
            // zeroed.
            WaitForMotionCompleted();
            CompleteMotion();
            // Zeroing happens last, so the point reached after the gap offset becomes position 0
            // on both axes.
            SetOrigin();
        }

        /// <inheritdoc />
        public override void ChangeSpeed(int speed)
        {
            // The mode settings are written for both axes before the speed values. No reply is
            // checked.
            Controller.SendWithValue("SSPDMX", "3", out string str);
            Controller.SendWithValue("SSPDMY", "3", out str);
            Controller.SendWithValue("SSPDX", speed.ToString(), out str);
            Controller.SendWithValue("SSPDY", speed.ToString(), out str);
        }

        /// <summary>
        /// Sets the origin.
        /// </summary>
        protected void SetOrigin()
        {
            // After a stop request, the axes may not be at the gap home point. In that case
            // zeroing and the Calibrated flag are skipped.
            if (StopRequested) return;

            // X and Y are both set to 0, so later absolute targets are measured from this point.
            Controller.SendWithValue("PX", "0", out string str);
            Controller.SendWithValue("PY", "0", out str);

            Calibrated = true;
        }

        /// <summary>
        /// Goes to home sensor.
        /// </summary>
        protected virtual void GoToHomeSensor(uint backSpeed, uint homeSensorSpeed, uint backAcceleration, uint homeSensorAcceleration)
        {
            if (!CanMotorMove.Invoke()) return;
            if (StopRequested) return;

            if (!Enabled)
            {
                Enable();
            }

            // A zero for any value is replaced by its default, divided by the base MMToStepRatio
            // as in Calibrate.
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

            // Jogs backward at the back speed, then waits for the axes to stop moving.
            Jog(speed: -(int)backSpeed, acceleration: backAcceleration);

            // A stop request or blocked motion ends homing here without an error, and Busy stays
            // set.
            if(!WaitForMotionCompleted() || !CanMotorMove.Invoke())
            {
                return;
            }

            try
            {
                // The home search uses its own speed and acceleration, which are set before the
                // HL+ command is sent.
                SetMotionParams((int)homeSensorSpeed, (int)homeSensorAcceleration, (int)homeSensorAcceleration);
                // The reply to the home command is discarded. Completion is judged only by Moving
                // going false.
                Controller.Send("HL+", out string _);
                WaitForMotionCompleted();
            }
            catch (Exception ex)
            {
                ExceptionHandler?.Handle(ex);
            }
        }

        protected virtual void GoToGapHomeOrigin()
        {
            if (!CanMotorMove.Invoke()) return;

            if (!Enabled)
            {
                Enable();
            }

            if (!Busy) Busy = true;

            try
            {
                // Passing no arguments makes every value fall back to the defaults.
                SetMotionParams();

                int retryCount = 0;
                bool res = false;
                string sResponse = "";

                // As in GoToAbsoluteImmediate, the Y base position is derived from the X Position,
                // not read from the Y record.
                var positionY = ConvertToStepsY(ConvertToMM(Position));

                switch (Controller.MotionMode)
                {
                    case PMX2EDSAControllerMotionMode.ABS:
                        {
                            while (sResponse != "OK" && retryCount < 3)
                            {
                                // The absolute target is the current position plus the gap offsets
                                // in steps. For example, a 2 mm Y offset with a Y ratio of 0.02
                                // adds 100 Y steps.
                                res = Controller.Send($"I{Position + ConvertToSteps(GapHomeOriginX)}:{positionY + ConvertToStepsY(GapHomeOriginY)}", out sResponse);

                                if (!res)
                                {
                                    Console.WriteLine($"Command sent I{Position + ConvertToSteps(GapHomeOriginX)}:{positionY + ConvertToStepsY(GapHomeOriginY)} | FAILED | Response: {sResponse}");
                                    break;
                                }

                                if (sResponse != "OK")
                                {
                                    if (sResponse == PMX2EDSAController.BadResponse_Moving)
                                    {
                                        Controller.Send("ABORT", out string str);
                                    }

                                    Thread.Sleep(200);
                                    retryCount++;
                                }
                            }

                            if (retryCount > 3 || sResponse != "OK")
                            {
                                throw new Exception($"FAILED RETRY PATTERN");
                            }

                            break;
                        }
                    case PMX2EDSAControllerMotionMode.INC:
                        {
                            while (sResponse != "OK" && retryCount < 3)
                            {
                                // In INC mode, only the offsets themselves are sent, because the
                                // controller adds them to where the axes already are.
                                res = Controller.Send($"I{ConvertToSteps(GapHomeOriginX)}:{ConvertToStepsY(GapHomeOriginY)}", out sResponse);

                                if (!res)
                                {
                                    Console.WriteLine($"Command sent I{ConvertToSteps(GapHomeOriginX)}:{ConvertToStepsY(GapHomeOriginY)} | FAILED | Response: {sResponse}");
                                    break;
                                }

                                if (sResponse != "OK")
                                {
                                    if (sResponse == PMX2EDSAController.BadResponse_Moving)
                                    {
                                        Controller.Send("ABORT", out string str);
                                    }

                                    Thread.Sleep(200);
                                    retryCount++;
                                }
                            }

                            if (retryCount > 3 || sResponse != "OK")
                            {
                                throw new Exception($"FAILED RETRY PATTERN");
                            }

                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <inheritdoc />
        public override bool WaitForMotionCompleted()
        {
            // Returns false at once when motion is blocked. Callers such as GoToHomeSensor treat
            // this the same as a stop.
            if (!CanMotorMove.Invoke()) return false;

            try
            {
                // The first pause gives the controller time to report the new motion in a record,
                // so Moving is not read too early.
                Thread.Sleep(500);
                // Polls every 25 ms. The loop ends when both axes stop or a stop is requested.
                while (Moving && !StopRequested)
                {
                    Thread.Sleep(25);
                }

                // A stop request makes the wait count as not completed.
                if (StopRequested) return false;

                // A short settle time after motion ends, before the caller continues.
                Thread.Sleep(250);

                return true;
            }
            catch
            {
                // Any exception during the wait is treated as not completed.
                return false;
            }
        }

        #endregion IMotor Members

        /// <summary>
        /// Converts to mmY.
        /// </summary>
        /// <param name="steps">The steps.</param>
        /// <returns>Converts to mmY</returns>
        protected virtual double ConvertToMMY(int steps)
        {
            // Multiplies by the Y ratio. For example, 500 steps at 0.02 gives 10 mm.
            return MMToStepRatioY * steps;
        }

        /// <summary>
        /// Converts to stepsY.
        /// </summary>
        /// <param name="mm">The mm.</param>
        /// <returns>Converts to StepsY</returns>
        protected virtual int ConvertToStepsY(double mm)
        {
            // The cast truncates toward zero. For example, 10.03 mm at 0.02 gives 501.5, which
            // becomes 501 steps.
            return (int)(mm / MMToStepRatioY);
        }

        /// <summary>
        /// Sets the motion parameters.
        /// </summary>
        /// <param name="speed">The speed.</param>
        /// <param name="acceleration">The acceleration.</param>
        /// <param name="deceleration">The deceleration.</param>
        protected void SetMotionParams(int speed = -1, int acceleration = -1, int deceleration = -1)
        {
            // Both -1, the default argument, and 0 mean "use the default value", converted to X
            // steps by the base ConvertToSteps.
            if (speed == -1 || speed == 0)
            {
                speed = ConvertToSteps(DefaultSpeed);
            }
            if (acceleration == -1 || acceleration == 0)
            {
                acceleration = ConvertToSteps(DefaultAcceleration);
            }
            if (deceleration == -1 || deceleration == 0)
            {
                deceleration = ConvertToSteps(DefaultDeceleration);
            }

            bool res = false;
            string sResponse = "";

            // The low speed is rounded to a whole number for the command. A failed or non-OK reply
            // is only written to the console, and the remaining settings are still sent.
            res = Controller.SendWithValue("LSPD", LowSpeedStepX.ToString("0"), out sResponse);
            if (!res || sResponse != "OK")
            {
                Console.WriteLine("Command sent: LSPD=" + LowSpeedStepX.ToString("0") + " | Unexpected response: " + sResponse);
            }

            res = Controller.SendWithValue("HSPD", $"{speed}", out sResponse);
            if (!res || sResponse != "OK")
            {
                Console.WriteLine($"Command sent: HSPD={speed} | Unexpected response: {sResponse}");
            }

            if (acceleration != 0)
            {
                // ACC is sent as a ramp time: speed divided by acceleration, times 1000,
                // truncated. For example, a speed of 1000 with an acceleration of 4000 gives 250.
                int val = (int)((double)speed / (double)acceleration * 1000.0);

                // A result below 1 is raised to 1, so a very high acceleration never sends zero.
                if (val == 0) { val = 1; }

                res = Controller.SendWithValue("ACC", $"{val}", out sResponse);
                if (!res || sResponse != "OK")
                {
                    Console.WriteLine($"Command sent: ACC={val} | Unexpected response: {sResponse}");
                }
                // Only the acceleration is stored on the motor; the deceleration is only sent.
                Acceleration = acceleration;
            }

            if (deceleration != 0)
            {
                // DEC uses the same formula with the deceleration value. For example, 1000 with
                // 2000 gives 500.
                int val = (int)((double)speed / (double)deceleration * 1000.0);

                if (val == 0) { val = 1; }

                res = Controller.SendWithValue("DEC", $"{val}", out sResponse);
                if (!res || sResponse != "OK")
                {
                    Console.WriteLine($"Command sent: DEC={val} | Unexpected response: {sResponse}");
                }
            }
        }
    }
}
