// Example: waits for a meter on a serial port, then prints what its driver reads.
// dotnet run --project example -- PORT MODEL   (MODEL 3018, 3166, 3213 or 3261)
using System;
using System.Threading;
using TeldaLor.PcLink.Connection;
using TeldaLor.PcLink.Meter;
using TeldaLor.PcLink.Meter.Record;

public static class Example {
    public static int Main(string[] args) {
        // With anything but exactly a port and a model, the program exits with 2 before opening a
        // connection. Otherwise 1 means the meter failed or never answered, and 0 means every read
        // succeeded.
        if (args.Length != 2) {
            Console.Error.WriteLine("usage: example PORT MODEL   (MODEL 3018, 3166, 3213 or 3261)");
            return 2;
        }
        SerialPortConnection connection = new SerialPortConnection(args[0]);
        ManualResetEventSlim done = new ManualResetEventSlim();
        // Stays 1 unless the callback gets through every read, so a timeout and an exception both
        // end in failure.
        int exitCode = 1;

        // The callback runs on the thread that StartListenMeter starts. The main thread learns the
        // outcome only through done and exitCode.
        connection.StartListenMeter(meterConnection => {
            try {
                AbstractMeter meter = Driver(args[1], meterConnection);
                Console.WriteLine("Meter type: " + meter.GetMeterType());
                int amount = meter.GetRecordAmount(MeterUserNo.CurrentUser);
                Console.WriteLine("Record amount: " + amount);
                for (int i = 0; i < amount; i++) {
                    Console.WriteLine("Record " + i + ": " + meter.GetRecord(i, MeterUserNo.CurrentUser));
                }
                if (!(meter is Td3018_527)) {
                    Console.WriteLine("Meter date and time: " + meter.GetDateTime().ToString("yyyy-MM-dd HH:mm"));
                }
                exitCode = 0;
            } catch (Exception ex) {
                Console.Error.WriteLine("Reading the meter failed: " + ex.Message);
            } finally {
                // Set in finally so a failed read also releases the wait at once, instead of
                // running into the 15 s limit.
                done.Set();
            }
        });

        bool answered = done.Wait(15000);
        // Called whether or not the callback ran, so a listener that never found a meter is also
        // ended before the program exits.
        connection.StopListenMeter();
        if (!answered) {
            Console.Error.WriteLine("No meter answered on " + args[0] + " within 15 s.");
        }
        return exitCode;
    }

    private static AbstractMeter Driver(string model, AbstractConnection connection) {
        switch (model) {
            case "3018": return new Td3018_527(connection, 10, 100, 2000, 3);
            case "3166": return new Td3166(connection);
            case "3213": return new Td3213(connection, 10, 100, 2000, 3);
            case "3261": return new Td3261(connection);
            // This throw happens inside the callback, where the catch reports it and the exit code
            // stays 1.
            default: throw new ArgumentException("unknown model " + model);
        }
    }
}
