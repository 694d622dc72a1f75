namespace LORVARA.LordaRia.Motion.ArcusMotors
{
    /// <summary>
    /// There are 4 axes - X, Y, Z and U
    /// </summary>
    public enum ArcusAxes
    {
        /// <summary>
        /// X AXIS HANDLE
        /// </summary>
        X = 1,
        /// <summary>
        /// Y AXIS HANDLE
        /// </summary>
        Y = 2,        
        /// <summary>
        /// Z AXIS HANDLE
        /// </summary>
        Z = 3,
        /// <summary>
        /// U AXIS HANDLE 
        /// </summary>
        U = 4
    }

    /// <summary>
    /// There are 2 modes of motion introduced for the PMX2EDSA controller
    /// </summary>
    public enum PMX2EDSAControllerMotionMode
    {
        /// <summary>
        /// Absolute Motion. Motor moves to the position given as the parameter.
        /// </summary>
        /// <remarks>For example, if you request move +10, the motor will move to position 10.</remarks>
        ABS, 

        /// <summary>
        /// Incremental Motion. Motor moves by the units of the parameter, added to the current position (numeric addition).
        /// </summary>
        /// <remarks>
        /// For example, if you request move +10 starting at 20, the motor will move to 30.
        /// For example, if you request move +10 starting at -20, the motor will move to -10.
        /// </remarks>
        INC
    }
}
