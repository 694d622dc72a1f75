/*
 * Wraps one queued controller command with its queue id, the time it was queued, the reply text,
 * and two flags that track whether it has been sent and whether its reply has been collected.
 */
using System;

namespace LORVARA.LordaRia.Motion.ArcusMotors
{
    internal class CommandWrapper
    {
        /// <summary>
        /// Id stays 0 until AddCommand assigns a positive one, and Response starts empty rather
        /// than null.
        /// </summary>
        internal CommandWrapper(string command)
        {
            Id = 0;
            Command = command;
            CommandExecuted = false;
            Response = "";
            ResponseRetreived = false;
        }
        internal int Id { get; set; }
        internal DateTime Timestamp { get; set; }
        internal string Command { get; set; }
        internal bool CommandExecuted { get; set; }
        internal string Response { get; set; }
        internal bool ResponseRetreived { get; set; }
    }
}
