/*
 * Raised when the Performax library cannot report how many devices are attached.
 */
using System;

namespace LORVARA.LordaRia.Motion.ArcusMotors
{
    public class ArcusControllersNotFoundException : Exception
    {
        public ArcusControllersNotFoundException(string message) : base(message)
        {
        }
    }
}
