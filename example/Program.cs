using System;
using Intel.DAL.Services.CommandsLibrary;
using Intel.DAL.Services.TargetTopology;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            ServiceCommandsLibrary library = new ServiceCommandsLibrary(new Target());
            foreach (LNode device in library.Target.Devices)
                Console.WriteLine(device.Name + ": 0x" + device.Idcode.ToString("X8"));
        }
    }
}
