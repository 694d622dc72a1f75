/*
 * Exercises PMX2EDSAController on the attached device: finding controllers through the
 * PERFORMAX_DEVICES variable, connecting by name, raw commands, status records for both axes, and
 * the outputs after a disconnect. Each test opens and disposes of its own controller, and the
 * tests run one at a time because they share the device and the process environment.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xunit;
using static LORVARA.LordaRia.Motion.ArcusMotors.Tests.TestDevice;

namespace LORVARA.LordaRia.Motion.ArcusMotors.Tests
{
    public class ControllerTests
    {
        // The stand-in driver reads the process environment, which Environment.SetEnvironmentVariable leaves alone on Linux
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        [DllImport("libc")]
        private static extern int unsetenv(string name);

        /// <summary>
        /// xUnit builds a new class instance for each test, so each test starts with an empty list
        /// of exceptions.
        /// </summary>
        private readonly RecordingExceptionHandler handler = new RecordingExceptionHandler();

        [Fact]
        public void FindsControllersByNameAndThrowsWhenTheDriverFails()
        {
            try
            {
                // The id of a name is its index in this list, so Stage2 is 1.
                setenv("PERFORMAX_DEVICES", Name + ",Stage2", 1);
                Assert.Equal(2, PMX2EDSAController.GetTotalConnectedControllers());
                Assert.Equal(new[] { Name, "Stage2" }, PMX2EDSAController.GetConnectedControllersNames());
                // The match ignores case, and a name that is not listed gives -1.
                Assert.Equal(1, PMX2EDSAController.GetControllerId("STAGE2"));
                Assert.Equal(-1, PMX2EDSAController.GetControllerId("Stage3"));

                // With no names listed, asking for them throws instead of returning an empty
                // array.
                setenv("PERFORMAX_DEVICES", "", 1);
                Assert.Throws<ArcusControllersNotFoundException>(() => PMX2EDSAController.GetConnectedControllersNames());
            }
            finally
            {
                // This runs even when an assertion fails, so the variable does not reach the other
                // tests.
                unsetenv("PERFORMAX_DEVICES");
            }
        }

        [Fact]
        public async Task ConnectReadsTheIdentityFromTheDeviceAndAnUnattachedNameGivesFalse()
        {
            // The lower-case name still connects, and Name reads back in the device's own
            // spelling.
            using (var controller = new PMX2EDSAController(handler, Name.ToLower()))
            using (var absent = new PMX2EDSAController(handler, "Stage3"))
            {
                Assert.True(await controller.ConnectAsync());
                Assert.True(controller.Connected);
                // The identity arrives after Connect returns, so the test waits for it.
                Assert.True(WaitUntil(() => controller.FirmwareVersion != null));
                Assert.Equal(Name, controller.Name);
                Assert.Equal("PMX-2ED-SA", controller.Model);
                Assert.Equal("1.00", controller.FirmwareVersion);
                Assert.Equal(PMX2EDSAControllerMotionMode.ABS, controller.MotionMode);

                // An unattached name makes Connect return false instead of throwing.
                Assert.False(absent.Connect());
                Assert.False(absent.Connected);
            }
        }

        [Fact]
        public void RawCommandsReturnTheDevicesAnswers()
        {
            // Sent while not connected, a command is refused at once and not kept for the connection
            var controller = new PMX2EDSAController(handler, Name);
            // The two-second limit makes a call that blocks while disconnected fail the test
            // instead of hanging it.
            var unsent = Task.Run(() => controller.SendWithValue("PX", "777", out string none));
            Assert.True(unsent.Wait(2000));
            Assert.False(unsent.Result);
            using (controller)
            {
                Assert.True(controller.Connect());
                // The 777 sent before the connection never reached the device.
                Assert.NotEqual("777", Ask(controller, "PX"));
                Assert.True(controller.SendWithValue("PX", "123", out string response));
                Assert.Equal("OK", response);
                // The axis overloads join the command and the axis, so P with X reads back what PX
                // set.
                Assert.True(controller.Send("P", ArcusAxes.X, out response));
                Assert.Equal("123", response);
                Assert.True(controller.SendWithValue("P", ArcusAxes.Y, "-45", out response));
                Assert.Equal("-45", Ask(controller, "PY"));
            }
        }

        [Fact]
        public void NewRecordReceivedCarriesBothAxes()
        {
            using (var controller = Connect(handler))
            {
                // Only the newest record is kept, and the handler runs on the thread pool, so the
                // waits below poll it.
                NewPMX2EDSARecordEventArgs last = null;
                controller.NewRecordReceived += (s, e) => last = e;
                controller.SendWithValue("PX", "11", out string response);
                controller.SendWithValue("EO1", "1", out response);
                controller.SendWithValue("EO2", "0", out response);
                controller.SendWithValue("DO1", "0", out response);
                controller.SendWithValue("DO2", "1", out response);
                controller.SendWithValue("HSPDY", "50000", out response);
                // Y jogs backwards at the 50000 set just before, until the backward switch stops
                // it.
                controller.Send("JY-", out response);

                // The first wait needs a record with Y at full speed; the second needs one with Y
                // halted on the switch.
                Assert.True(WaitUntil(() => last != null && last.MotorsData[1].IsMoving && last.MotorsData[1].CurrentSpeed == 50000));
                Assert.True(WaitUntil(() => last.MotorsData[1].BackwardSwitchHit && !last.MotorsData[1].IsMoving));
                var x = last.MotorsData[0];
                var y = last.MotorsData[1];
                Assert.Equal(ArcusAxes.X, x.Axis);
                Assert.Equal(11, x.CurrentPosition);
                Assert.True(x.Enabled && x.BrakeEngaged && !x.IsMoving);
                Assert.True(!y.Enabled && !y.BrakeEngaged && !y.ForwardSwitchHit && !y.HomeSwitchHit);
                Assert.Equal(0, y.CurrentSpeed);
            }
        }

        [Fact]
        public void DisconnectSwitchesTheOutputsOffAndClosesTheDevice()
        {
            var controller = Connect(handler);
            // The outputs are switched on first, so the zeros read later show that Disconnect
            // turned them off.
            controller.SendWithValue("EO", "3", out string response);
            controller.SendWithValue("DO1", "1", out response);
            controller.SendWithValue("DO2", "1", out response);

            controller.Disconnect();
            Assert.False(controller.Connected);

            // A new connection reads the outputs, because the first controller refuses commands
            // after Disconnect.
            using (var again = Connect(handler))
            {
                Assert.Equal(new[] { "0", "0", "0", "0" }, new[] { Ask(again, "EO1"), Ask(again, "EO2"), Ask(again, "DO1"), Ask(again, "DO2") });
            }
        }
    }
}
