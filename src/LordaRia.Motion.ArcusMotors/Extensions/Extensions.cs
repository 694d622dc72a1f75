/*
 * Extension methods over the command list. One gives a new command the lowest free positive id and
 * appends it; the other finds a command by id and marks its reply as collected.
 */
using System;
using System.Collections.Generic;

namespace LORVARA.LordaRia.Motion.ArcusMotors
{
    internal static class Extensions
    {
        internal static int AddCommand(this List<CommandWrapper> list, CommandWrapper command)
        {
            // Collects the positive ids already in use, then takes the smallest gap: for ids 1, 2
            // and 4 the new id is 3, and an empty list gives 1.
            int id = 1;
            Dictionary<int, bool> inUseIds = new Dictionary<int, bool>();
            for(int i = 0; i < list.Count; i++)
            {
                if(list[i].Id > 0 && !inUseIds.ContainsKey(list[i].Id))
                {
                    inUseIds.Add(list[i].Id, true);
                }
            }
            while (inUseIds.ContainsKey(id))
            {
                id++;
            }
            command.Id = id;
            command.Timestamp = DateTime.Now;
            list.Add(command);
            return id;
        }

        internal static string FetchResponse(this List<CommandWrapper> list, int id)
        {
            for(int i = 0; i < list.Count;i++)
            {
                if(list[i].Id == id)
                {
                    list[i].ResponseRetreived = true;
                    // Marking the reply as collected lets the worker stop waiting. An unknown id
                    // or a null reply yields an empty string.
                    return list[i].Response ?? "";
                }
            }
            return "";
        }
    }
}
