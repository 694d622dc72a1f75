using LORVARA.LordaRia.Motion.ArcusMotors;
using LORVARA.LordaRia.Shared;
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

// The tests share the one simulated device of stubs/PerformaxCom: one at a time
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]

namespace LORVARA.LordaRia.Motion.ArcusMotors.Tests
{
    /// <summary>
    /// The caller's exception handler: keeps what the library hands it.
    /// </summary>
    internal class RecordingExceptionHandler : IExceptionHandler
    {
        /// <summary>
        /// Everything the library hands the handler; the tests expect it empty after a clean run.
        /// </summary>
        public List<Exception> Exceptions { get; } = new List<Exception>();

        public void Handle(Exception ex)
        {
            Exceptions.Add(ex);
        }
    }

    internal static class TestDevice
    {
        /// <summary>
        /// The device the stub simulates; Connect opens it by this name.
        /// </summary>
        public const string Name = "PMX2EDSA01";

        static TestDevice()
        {
            // The controller raises its status events on the thread pool; the test host keeps some of its threads
            // busy at start, which held the events back by up to a second on a loaded machine
            ThreadPool.SetMinThreads(8, 8);
        }

        public static PMX2EDSAController Connect(IExceptionHandler handler)
        {
            // The motors follow the device through the status events: the test starts once they flow
            var controller = new PMX2EDSAController(handler, Name);
            bool received = false;
            controller.NewRecordReceived += (s, e) => received = true;
            Assert.True(controller.Connect());
            // Waits up to 5 s for the first record; from then on the motors' state tracks the
            // device.
            Assert.True(WaitUntil(() => received));
            return controller;
        }

        public static string Ask(PMX2EDSAController controller, string command)
        {
            controller.Send(command, out string response);
            return response;
        }

        /// <summary>
        /// Polls every 20 ms and returns false after the timeout, 5000 ms by default, so callers
        /// assert on the result instead of hanging.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int milliseconds = 5000)
        {
            var start = DateTime.Now;
            while (!condition())
            {
                if (DateTime.Now.Subtract(start).TotalMilliseconds > milliseconds)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
