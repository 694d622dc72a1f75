using System.Threading.Tasks;

namespace LORVARA.LordaRia.Motion
{
    public interface ILinearMotor
    {
        /// <summary>
        /// Enables the motor
        /// </summary>
        void Enable();

        /// <summary>
        /// Disables the motor
        /// </summary>
        void Disable();

        /// <summary>
        /// Resets the Motor Driver
        /// </summary>
        void Reset();

        /// <summary>
        /// Performs the tasks necessary before the motion can start.
        /// </summary>
        void BeginMotion();

        /// <summary>
        /// Performs the tasks necessary after the motion is completed.
        /// </summary>
        void CompleteMotion();

        /// <summary>
        /// Stops the motor's motion.
        /// </summary>
        void Stop();

        /// <summary>
        /// Stops the motor's motion immediately.
        /// </summary>
        void StopImmediate();

        /// <summary>
        /// Starts the motion to the given position, in steps, and returns without waiting for it.
        /// </summary>
        void GoToAbsoluteImmediate(int steps, uint speed, uint acceleration, uint deceleration);

        /// <summary>
        /// Starts the motion by the given steps from the current position, and returns without waiting for it.
        /// </summary>
        void GoToRelativeImmediate(int steps, uint speed, uint acceleration, uint deceleration);

        /// <summary>
        /// Moves to the given position, in steps, and returns when the motion is completed.
        /// </summary>
        void GoToAbsolute(int steps, uint speed, uint acceleration, uint deceleration);

        /// <summary>
        /// Moves to the given position, in steps, on a task.
        /// </summary>
        Task GoToAbsoluteAsync(int steps, uint speed, uint acceleration, uint deceleration);

        /// <summary>
        /// Jogs the motor constantly at a given speed.
        /// </summary>
        void Jog(int speed, uint acceleration);

        /// <summary>
        /// Tries to find the origin of the coordinates, with the given parameters.
        /// </summary>
        void Calibrate(params int[] parameters);

        /// <summary>
        /// Changes the speed of the running motion.
        /// </summary>
        void ChangeSpeed(int speed);

        /// <summary>
        /// Waits until the motor stops moving. Returns false when the motion may not occur or a stop was requested.
        /// </summary>
        bool WaitForMotionCompleted();
    }
}
