/*
 * Option sets for running, stepping, events, loading and pins; each Flags enum gives every member
 * its own bit, so members combine with bitwise or.
 */
using System;

namespace Intel.DAL.Services.CommandsLibrary.Common
{
    public enum GoTilType { Exe, Sw }

    public enum StepType { Into, Over, Out, Branch }

    [Flags]
    public enum EventType { Break = 1, Reset = 2, PowerGood = 4 }

    [Flags]
    public enum LoadOperations { Code = 1, Symbols = 2 }

    public enum PinOperation { Assert, Deassert }

    [Flags]
    public enum OBSPins { A0 = 1, A1 = 2, B0 = 4, B1 = 8, C0 = 16, C1 = 32, D0 = 64, D1 = 128 }
}
