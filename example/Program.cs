/*
 * Opens the serial port named by the first argument, at the baud rate in the optional second one,
 * and prints each frame Rtu hands back as its position and hex bytes. It then runs the main
 * thread's dispatcher until Enter is pressed, and closes the port.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using Communication;

namespace Example
{
    class Program
    {
        static int Main(string[] args)
        {
            SerialInfo info = new SerialInfo { PortName = args[0] };
            if (args.Length > 1)
            {
                info.Bauds = int.Parse(args[1]);
            }
            Rtu rtu = Rtu.GetInstance(info);
            rtu._parsing = (pos, frame) => Console.WriteLine("{0} {1}", pos, BitConverter.ToString(frame));
            if (!rtu.Connect())
            {
                Console.WriteLine("Could not open the port {0}", info.PortName);
                return 1;
            }

            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            new Thread(() =>
            {
                Console.ReadLine();
                dispatcher.InvokeShutdown();
            }) { IsBackground = true }.Start();
            // Returns only once the background thread's InvokeShutdown stops this dispatcher.
            Dispatcher.Run();

            rtu.Close();
            return 0;
        }
    }
}
