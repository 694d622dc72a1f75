/*
 * Drives the PMX2EDSA motor classes on the device and checks the results two ways: the step
 * counter read from the controller, and the motor properties, which follow the device through
 * status events. Most checks compare these after a motion ends. States that only the events show,
 * such as moving with the brake released, are recorded by a handler while the motion runs. Passing
 * 0 for speed, acceleration and deceleration uses the mm defaults set here.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static LORVARA.LordaRia.Motion.ArcusMotors.Tests.TestDevice;

namespace LORVARA.LordaRia.Motion.ArcusMotors.Tests
{
    public class MotorTests
    {
        // 0.01 mm a step: 100 mm/s is 10000 steps/s, the low speed 10 mm/s is 1000 steps/s, the gap 1 mm is 100 steps
        private const double Ratio = 0.01;

        private readonly RecordingExceptionHandler handler = new RecordingExceptionHandler();

        // Motions that a test watches through the events last about a second: the events come on the thread pool
        private T Setup<T>(T motor, double speed = 100) where T : LinearMotor
        {
            // At the 0.01 ratio, 100 mm/s is 10000 steps/s. The brake and interpolated tests pass
            // 20 mm/s, so a 2000-step move lasts about a second.
            motor.DefaultSpeed = speed;
            motor.DefaultAcceleration = 1000;
            motor.DefaultDeceleration = 1000;
            return motor;
        }

        private PMX2EDSALinearMotor XMotor(PMX2EDSAController controller, CanMotorMoveDelegate canMove = null)
        {
            return Setup(new PMX2EDSALinearMotor(handler, Ratio, canMove ?? (() => true), controller, ArcusAxes.X, 1, 10));
        }

        private static int Counter(PMX2EDSAController controller, string axis)
        {
            // The counter comes straight from the device, so it does not lag behind events as
            // Position can.
            return int.Parse(Ask(controller, "P" + axis));
        }

        // A stop while homing cancels it: the axis moves no more after the stop, and no origin is set
        private static void AssertStopCancelsHoming(LinearMotor motor, PMX2EDSAController controller)
        {
            // A 3000-step (30 mm) move forward gives the backward homing run room before the stop
            // arrives.
            motor.GoToAbsolute(Counter(controller, "X") + 3000, 0, 0, 0);
            int lowest = int.MaxValue;
            // Homing runs backwards, so the lowest Position seen is the farthest point the axis
            // reached.
            motor.NewMotorDataReceived += (s, e) => lowest = Math.Min(lowest, motor.Position);
            // Calibrate blocks until homing ends, so it runs on a task while this thread stops it.
            // The 2000 is the back speed, as the last test checks.
            var homing = Task.Run(() => motor.Calibrate(2000));
            Assert.True(WaitUntil(() => motor.Moving));
            motor.Stop();
            homing.Wait();
            // If the axis moved after the stop, for example on to the origin gap, the counter
            // would differ from the lowest value seen.
            Thread.Sleep(300);
            Assert.Equal(lowest, Counter(controller, "X"));
            Assert.False(motor.Calibrated);
        }

        [Fact]
        public void LinearMotorMovesJogsAndStops()
        {
            using (var controller = Connect(handler))
            {
                var motor = XMotor(controller);
                motor.Enable();
                Assert.Equal("1", Ask(controller, "EO1"));
                motor.Disable();
                Assert.Equal("0", Ask(controller, "EO1"));

                motor.GoToAbsolute(3000, 0, 0, 0);
                Assert.Equal(3000, Counter(controller, "X"));
                Assert.Equal(3000, motor.Position);

                motor.GoToRelativeImmediate(-1000, 0, 0, 0);
                motor.WaitForMotionCompleted();
                Assert.Equal(2000, Counter(controller, "X"));

                // Jog returns with Moving already true. The unchanged counter 200 ms later shows
                // that Stop returned only after the axis halted.
                motor.Jog(2000, 0);
                Assert.True(motor.Moving);
                motor.Stop();
                int stopped = Counter(controller, "X");
                Thread.Sleep(200);
                Assert.True(stopped > 2000);
                Assert.Equal(stopped, Counter(controller, "X"));
                Assert.Empty(handler.Exceptions);
            }
        }

        [Fact]
        public void CalibrateSetsTheOriginAtTheGapFromTheHomeSensor()
        {
            using (var controller = Connect(handler))
            {
                var motor = XMotor(controller);
                AssertStopCancelsHoming(motor, controller);
                motor.Calibrate();

                Assert.True(motor.Calibrated);
                Assert.Equal(0, Counter(controller, "X"));
                // The counter is 0 at once, but Position follows only with the next event.
                Assert.True(WaitUntil(() => motor.Position == 0));
                // The origin lies 1 mm (100 steps) past the home sensor, so -100 puts the axis
                // back on the sensor.
                motor.GoToAbsolute(-100, 0, 0, 0);
                Assert.True(motor.OriginS);
            }
        }

        [Fact]
        public void BrakeIsReleasedWhileMovingAndSetAfterCompleteMotion()
        {
            using (var controller = Connect(handler))
            {
                var motor = Setup(new PMX2EDSALinearMotorWithBrake(handler, Ratio, () => true, controller, ArcusAxes.Y, 1, 10), 20);
                bool seenMoving = false, engagedWhileMoving = false;
                motor.NewMotorDataReceived += (s, e) =>
                {
                    if (motor.Moving)
                    {
                        seenMoving = true;
                        // Every sample taken while moving is OR-ed in, so one engaged reading
                        // fails the test.
                        engagedWhileMoving |= motor.BrakeEngaged;
                    }
                };

                motor.GoToAbsolute(Counter(controller, "Y") + 2000, 0, 0, 0);

                Assert.True(seenMoving);
                Assert.False(engagedWhileMoving);
                // The output is already set when GoToAbsolute returns, but BrakeEngaged changes
                // only with the next event.
                Assert.Equal("0", Ask(controller, "DO2"));
                Assert.True(WaitUntil(() => motor.BrakeEngaged));
            }
        }

        [Fact]
        public void InterpolatedMotorsMoveBothAxesTogether()
        {
            using (var controller = Connect(handler))
            {
                // X has 0.01 mm a step and Y has 0.02. So 2000 X steps are 20 mm, which is 1000 Y
                // steps, and Position counts X steps.
                var motors = Setup(new PMX2EDSAInterpolatedLinearMotors(handler, () => true, controller, Ratio, 0.02, 1, 2, 10), 20);
                bool seenYMoving = false;
                motors.NewMotorDataReceived += (s, e) => seenYMoving |= motors.YMoving;

                motors.GoToAbsolute(2000, 0, 0, 0);

                Assert.True(seenYMoving);
                Assert.Equal(2000, Counter(controller, "X"));
                Assert.Equal(1000, Counter(controller, "Y"));
                Assert.Equal(2000, motors.Position);
            }
        }

        [Fact]
        public void InterpolatedCalibrateSetsTheOriginOnBothAxes()
        {
            using (var controller = Connect(handler))
            {
                var motors = Setup(new PMX2EDSAInterpolatedLinearMotors(handler, () => true, controller, Ratio, 0.02, 1, 2, 10));
                AssertStopCancelsHoming(motors, controller);
                motors.Calibrate();

                Assert.True(motors.Calibrated);
                Assert.Equal(0, Counter(controller, "X"));
                Assert.Equal(0, Counter(controller, "Y"));
            }
        }

        [Fact]
        public void NoMotionStartsWhenCanMotorMoveIsFalse()
        {
            using (var controller = Connect(handler))
            {
                var motor = XMotor(controller, () => false);
                int before = Counter(controller, "X");

                // None of the three starts a motion or throws. The sleep leaves time for a wrong
                // motion to show on the counter.
                motor.GoToAbsolute(before + 1000, 0, 0, 0);
                motor.Jog(1000, 0);
                motor.Calibrate();

                Thread.Sleep(200);
                Assert.Equal(before, Counter(controller, "X"));
                Assert.False(motor.Calibrated);
            }
        }

        [Fact]
        public void MoveSentWhileMovingIsAbortedAndRetried()
        {
            using (var controller = Connect(handler))
            {
                var motor = XMotor(controller);
                int target = Counter(controller, "X") - 500;
                // The absolute move is sent while the jog is running. The axis must still end on
                // the target, behind the jog's start, with no exception handed over.
                motor.Jog(2000, 0);

                motor.GoToAbsoluteImmediate(target, 0, 0, 0);
                motor.WaitForMotionCompleted();

                Assert.Equal(target, Counter(controller, "X"));
                Assert.Empty(handler.Exceptions);
            }
        }

        [Fact]
        public void CalibrateUsesTheBackSpeedGiven()
        {
            using (var controller = Connect(handler))
            {
                var motor = XMotor(controller);
                // A 10000-step (100 mm) move out gives homing enough distance to reach its full
                // back speed.
                motor.GoToAbsolute(Counter(controller, "X") + 10000, 0, 0, 0);
                int fastest = 0;
                motor.NewMotorDataReceived += (s, e) => fastest = Math.Max(fastest, motor.Speed);

                motor.Calibrate(12000);

                // The speed reported while homing peaks at exactly the 12000 given and never goes
                // above it.
                Assert.Equal(12000, fastest);
                Assert.True(motor.Calibrated);
            }
        }
    }
}
