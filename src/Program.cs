/*
 * Command-line entry point: it requires exactly three arguments, passes them to
 * RegistroKey.RegistrarDll, and returns exit code 0 on success or 1 after writing usage or the
 * exception message to stderr.
 */
using System;

namespace RegistroWF
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Uso: RegistroWF <ServerName> <GUID> <KeyToken>");
                return 1;
            }
            try
            {
                RegistroKey.RegistrarDll(args[0], args[1], args[2]);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
