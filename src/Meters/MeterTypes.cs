/*
 * Holds a shared static table of the meter types, pairing each Type with its _Name string and two
 * boolean flags for callers to look up.
 */
using System;
using System.Collections.Generic;

namespace Meters
{
    public static class MeterTypes
    {
        /// <summary>
        /// The fourth tuple element has no name, so callers read it as Item4. Only RemoteMeter sets
        /// it false, while DSC, ManualMeter, Camera and ValvaTo_BSU set CalCapable false.
        /// </summary>
        public static List<(Type Type, string Name, bool CalCapable, bool)> TypeList = new List<(Type, string, bool, bool)>()
        {
            (typeof(HBM_DMP40), HBM_DMP40._Name, true, true),
            (typeof(M4215), M4215._Name, true, true),
            (typeof(HADI), HADI._Name, true, true),
            (typeof(DSC), DSC._Name, false, true),
            (typeof(Fluke_8508A), Fluke_8508A._Name, true, true),
            (typeof(ManualMeter), ManualMeter._Name, false, true),
            (typeof(Camera), Camera._Name, false, true),
            (typeof(RemoteMeter), RemoteMeter._Name, true, false),
            (typeof(ValvaTo_BSU), ValvaTo_BSU._Name, false, true),
        };
    }
}
