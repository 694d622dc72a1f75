using System.Threading.Tasks;
using LORVARA.LordaRia.Shared;

namespace LORVARA.LordaRia.Motion.ArcusMotors
{
    /// <summary>
    /// Adds a brake on a digital output. Every motion entry point sets the output to disengage
    /// before delegating, and CompleteMotion engages the brake after the base disables the drive.
    /// </summary>
    public class PMX2EDSALinearMotorWithBrake : PMX2EDSALinearMotor, ILinearMotor, IMotorWithBrake
    {
        /// <summary>
        /// Initializes a new instance of this type of motor
        /// </summary>
        /// <param name="exceptionHandler">The IExceptionHandler that will take care of exceptions thrown by this class.</param>
        /// <param name="MMToStepRatio">The ratio from MM to Steps. How many Steps for each MM of motion.</param>
        /// <param name="canMotorMove">A callback that determines whether the motion should occur in the first place.</param>
        /// <param name="controller">The controller with which this motor communicates.</param>
        /// <param name="axis">The axis this motor is assigned to on the ArcusMotors' PMX2EDSA</param>
        /// <param name="gapHomeOrigin">The distance from the homing sensor from the 0 position. Negative numbers mean forward movement from home. Positive numbers mean going back from home towards motor.</param>
        public PMX2EDSALinearMotorWithBrake(IExceptionHandler exceptionHandler, double MMToStepRatio, CanMotorMoveDelegate canMotorMove, PMX2EDSAController controller, ArcusAxes axis, double gapHomeOrigin, double lowSpeed) : base(exceptionHandler, MMToStepRatio, canMotorMove, controller, axis, gapHomeOrigin, lowSpeed)
        {
            // The output channel equals the axis number, so X uses DO1 and Y uses DO2.
            this.DOChBrake = (int)axis;
        }

        /// <summary>
        /// The Digital Output Channel corresponding to the access to the Brake Disengagement.
        /// </summary>
        public int DOChBrake { get; protected set; }

        /// <summary>
        /// Indicates whether the Brake is disegaged or not. Brake must be disengaged for the Motor to move.
        /// </summary>
        public bool BrakeEngaged { get; protected set; }

        /// <summary>
        /// Disengages the Brake.
        /// </summary>
        public void DisegageBrake()
        {
            // Does nothing when Controller is null, and the reply is unchecked. BrakeEngaged
            // changes only when a record arrives, not here.
            Controller?.SendWithValue($"DO{DOChBrake}", "1", out string response);
        }

        /// <summary>
        /// Engages the Brake
        /// </summary>
        public void EngageBrake()
        {
            Controller?.SendWithValue($"DO{DOChBrake}", "0", out string response);
        }

        /// <summary>
        /// Performs the tasks necessary after the motion is completed.
        /// This is an internal method and normally will not be called by the end user.
        /// Override this method to define some actions, such as Deactivating a Brake, after the motion completes.
        /// </summary>
        public override void CompleteMotion()
        {
            // The drive is disabled and Busy cleared before the brake output is set. Stop,
            // StopImmediate and Calibrate reach this through virtual dispatch.
            base.CompleteMotion();

            EngageBrake();
        }

        /// <summary>
        /// Tries to find the origin of the coordinates, with the given parameters.
        /// </summary>
        /// <param name="parameters">Whatever parameters are needed to determine the origin. Can be an empty array.</param>
        /// <remarks>This method blocks the user interface. Use with CAUTION.</remarks>
        public override void Calibrate(params int[] parameters)
        {
            // base.Calibrate calls the overridden Jog and GoToHomeSensor, so the disengage command
            // is sent several times during one calibration.
            DisegageBrake();
            base.Calibrate(parameters);
        }

        public override void GoToAbsoluteImmediate(int steps, uint speed, uint acceleration, uint deceleration)
        {
            // The output is set even when the base then returns without moving because
            // CanMotorMove is false or a stop is pending.
            DisegageBrake();
            base.GoToAbsoluteImmediate(steps, speed, acceleration, deceleration);
        }

        public override void GoToAbsolute(int steps, uint speed, uint acceleration, uint deceleration)
        {
            DisegageBrake();
            base.GoToAbsolute(steps, speed, acceleration, deceleration);
        }

        public override Task GoToAbsoluteAsync(int steps, uint speed, uint acceleration, uint deceleration)
        {
            DisegageBrake();
            return base.GoToAbsoluteAsync(steps, speed, acceleration, deceleration);
        }

        public override void GoToRelativeImmediate(int steps, uint speed, uint acceleration, uint deceleration)
        {
            // The base calls the overridden GoToAbsoluteImmediate, so the disengage command is
            // sent twice.
            DisegageBrake();
            base.GoToRelativeImmediate(steps, speed, acceleration, deceleration);
        }

        public override void Jog(int speed, uint acceleration)
        {
            DisegageBrake();
            base.Jog(speed, acceleration);
        }


        protected override void GoToHomeSensor(uint backSpeed, uint homeSensorSpeed, uint backAcceleration, uint homeSensorAcceleration)
        {
            DisegageBrake();
            base.GoToHomeSensor(backSpeed, homeSensorSpeed, backAcceleration, homeSensorAcceleration);
        }

        /// <summary>
        /// Repeats the base handler instead of calling it, so that BrakeEngaged is updated before
        /// OnNewMotorDataReceived fires.
        /// </summary>
        protected override void Controller_NewRecordReceived(object sender, NewPMX2EDSARecordEventArgs e)
        {
            if (e == null)
                return;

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
            BrakeEngaged = axisData.BrakeEngaged;

            // Fires the event stating the info is updated
            OnNewMotorDataReceived(this, System.EventArgs.Empty);
        }
    }
}
