/*
 * Carries one polling snapshot: the time it was taken and the readings for each axis.
 */
using System;
using System.Collections.Generic;

namespace LORVARA.LordaRia.Motion.ArcusMotors
{
    public class NewPMX2EDSARecordEventArgs
    {
        public DateTime TimeStamp { get; set; }

        public List<PMX2EDSALinearMotorData> MotorsData { get; set; }
    }
}
