using System;

namespace ObnoVio.Example
{
    /// <summary>
    /// Stands in for the CAD add-in, which calls the library over COM: it creates
    /// InterfaceImplementation, holds it as IOblaLioManagedInterface and calls one job.
    /// </summary>
    internal static class Program
    {
        //---------------------------------------------------------------------
        private static int Main(string[] args)
        {
            if (args.Length != 3 || (args[0] != "bmp" && args[0] != "sat"))
            {
                Console.Error.WriteLine("usage: Example.exe bmp <document> <bmp file> | sat <document> <output folder ending in />");
                return 2;
            }

            IOblaLioManagedInterface library = new InterfaceImplementation();
            int status;
            if (args[0] == "bmp")
            {
                status = library.CreateBMPFile(args[1], args[2]);
            }
            else
            {
                status = library.CreateSATFile(args[1], args[2]);
            }
            Console.WriteLine("status " + status);
            return 0;
        }
    }
}
