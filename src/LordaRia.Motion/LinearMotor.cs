using LORVARA.LordaRia.Motion.ArcusMotors;
using LORVARA.LordaRia.Shared;
using System;
using System.Threading.Tasks;

namespace LORVARA.LordaRia.Motion
{
    /// <summary>
    /// The base of the linear motors: their state, the mm to steps conversion and the motions built on the driver's commands.
    /// </summary>
    public abstract class LinearMotor : ILinearMotor
    {
        protected LinearMotor(IExceptionHandler exceptionHandler, double MMToStepRatio, CanMotorMoveDelegate canMotorMove)
        {
            ExceptionHandler = exceptionHandler;
            this.MMToStepRatio = MMToStepRatio;
            CanMotorMove = canMotorMove;
        }

        public IExceptionHandler ExceptionHandler { get; }

        /// <summary>
        /// The ratio between MM and Steps.
        /// </summary>
        public double MMToStepRatio { get; }

        /// <summary>
        /// A callback that determines whether the motion should occur in the first place.
        /// </summary>
        public CanMotorMoveDelegate CanMotorMove { get; }

        public int Position { get; protected set; }

        public int Speed { get; protected set; }

        public int Acceleration { get; protected set; }

        public bool Enabled { get; protected set; }

        public bool Moving { get; protected set; }

        public bool Busy { get; protected set; }

        public bool Calibrated { get; protected set; }

        public bool StopRequested { get; protected set; }

        public bool BackwardsLS { get; protected set; }

        public bool ForwardLS { get; protected set; }

        public bool OriginS { get; protected set; }

        /// <summary>
        /// The distance from the homing sensor to the 0 position, in mm.
        /// </summary>
        public double GapHomeOrigin { get; protected set; }

        /// <summary>
        /// The speed used when none is given, in mm/s.
        /// </summary>
        public double DefaultSpeed { get; set; }

        /// <summary>
        /// The acceleration used when none is given, in mm/s².
        /// </summary>
        public double DefaultAcceleration { get; set; }

        /// <summary>
        /// The deceleration used when none is given, in mm/s².
        /// </summary>
        public double DefaultDeceleration { get; set; }

        public event EventHandler NewMotorDataReceived;

        protected void OnNewMotorDataReceived(object sender, EventArgs e)
        {
            NewMotorDataReceived?.Invoke(sender, e);
        }

        protected virtual double ConvertToMM(int steps)
        {
            return MMToStepRatio * steps;
        }

        protected virtual int ConvertToSteps(double mm)
        {
            return (int)(mm / MMToStepRatio);
        }

        /// <inheritdoc />
        public abstract void Enable();

        /// <inheritdoc />
        public abstract void Disable();

        /// <inheritdoc />
        public abstract void Reset();

        /// <inheritdoc />
        public abstract void BeginMotion();

        /// <inheritdoc />
        public abstract void CompleteMotion();

        /// <inheritdoc />
        public abstract void Stop();

        /// <inheritdoc />
        public abstract void StopImmediate();

        /// <inheritdoc />
        public abstract void GoToAbsoluteImmediate(int steps, uint speed, uint acceleration, uint deceleration);

        /// <inheritdoc />
        public abstract void GoToRelativeImmediate(int steps, uint speed, uint acceleration, uint deceleration);

        /// <inheritdoc />
        public abstract void Jog(int speed, uint acceleration);

        /// <inheritdoc />
        public abstract void Calibrate(params int[] parameters);

        /// <inheritdoc />
        public abstract void ChangeSpeed(int speed);

        /// <inheritdoc />
        public abstract bool WaitForMotionCompleted();

        /// <inheritdoc />
        public virtual void GoToAbsolute(int steps, uint speed, uint acceleration, uint deceleration)
        {
            BeginMotion();
            GoToAbsoluteImmediate(steps, speed, acceleration, deceleration);
            WaitForMotionCompleted();
            CompleteMotion();
        }

        /// <inheritdoc />
        public virtual Task GoToAbsoluteAsync(int steps, uint speed, uint acceleration, uint deceleration)
        {
            return Task.Run(() => GoToAbsolute(steps, speed, acceleration, deceleration));
        }

        /// <summary>
        /// Starts the motion by the given mm from the current position, at the default speed, acceleration and deceleration.
        /// </summary>
        protected void GoToRelativeMM(double mm)
        {
            GoToRelativeImmediate(ConvertToSteps(mm), 0, 0, 0);
        }
    }
}
