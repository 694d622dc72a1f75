using LORVARA.LordaRia.Motion.ArcusMotors;
using LORVARA.LordaRia.Shared;
using System;
using System.Globalization;
using System.Threading;

namespace PMX2EDSAExample
{
    /// <summary>
    /// The caller's own exception handler: the library hands it every exception it catches.
    /// </summary>
    public class ConsoleExceptionHandler : IExceptionHandler
    {
        public void Handle(Exception ex)
        {
            Console.WriteLine("Exception: " + ex.Message);
        }
    }

    public static class Program
    {
        /// <summary>
        /// One step is 0.01 mm, so 1 mm is 100 steps.
        /// </summary>
        private const double MMToStepRatio = 0.01;

        public static void Main(string[] args)
        {
            // The optional first argument is read with the invariant culture, so "12.5" parses the
            // same on every machine. Without an argument the target is 25 mm.
            double targetMM = args.Length > 0 ? double.Parse(args[0], CultureInfo.InvariantCulture) : 25;
            var handler = new ConsoleExceptionHandler();

            string[] names = PMX2EDSAController.GetConnectedControllersNames();
            Console.WriteLine("Controllers found: " + string.Join(", ", names));
            if (names.Length == 0)
            {
                Console.WriteLine("No controller found");
                return;
            }

            // Leaving this block disposes the controller before "Disconnected" is printed.
            using (var controller = new PMX2EDSAController(handler, names[0]))
            {
                if (!controller.Connect())
                {
                    Console.WriteLine("Could not connect to " + names[0]);
                    return;
                }
                // The worker thread reads the device's identity on its first cycle
                while (controller.Model == null)
                {
                    Thread.Sleep(50);
                }
                Console.WriteLine($"Connected: name {controller.Name}, model {controller.Model}, firmware {controller.FirmwareVersion}, motion mode {controller.MotionMode}");

                // The delegate always returns true, so nothing here ever vetoes a move.
                var motor = new PMX2EDSALinearMotor(handler, MMToStepRatio, () => true, controller, ArcusAxes.X, 1, 10)
                {
                    DefaultSpeed = 100,
                    DefaultAcceleration = 1000,
                    DefaultDeceleration = 1000
                };
                motor.Calibrate();
                Console.WriteLine("Calibrated: " + motor.Calibrated);

                // Rounding rather than casting keeps a quotient that lands just below a whole
                // number from losing a step. The default 25 mm becomes 25 / 0.01 = 2500 steps.
                motor.GoToAbsolute((int)Math.Round(targetMM / MMToStepRatio), 0, 0, 0);
                Console.WriteLine($"Position: {motor.Position * MMToStepRatio} mm (asked {targetMM} mm)");
            }
            Console.WriteLine("Disconnected");
        }
    }
}
