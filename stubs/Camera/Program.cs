// Stand-in camera device, not a real camera: it serves the one camera that a JSON description
// file holds to the OnvifCamera stand-in client, over HTTP on 127.0.0.1, and answers discovery
// probes on a UDP port.
// Usage: dotnet run --project stubs/Camera -- DESCRIPTION.json HTTP_PORT DISCOVERY_PORT
using System;
using System.IO;
using System.Threading;

namespace Camera
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var description = CameraDevice.ReadDescription(File.ReadAllText(args[0]));
            using var device = new CameraDevice(description, int.Parse(args[1]), int.Parse(args[2]));
            Console.WriteLine($"camera '{description.Name}' serves {device.ServiceAddress}, discovery on UDP port {args[2]}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
