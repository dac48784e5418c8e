// Stand-in for the ArduinoSketchUploader library (not served here): flashes an Intel HEX file
// to an Arduino board by handing on to avrdude. Only the members the program calls.
using System;
using System.Diagnostics;
using ArduinoUploader.Hardware;

namespace ArduinoUploader.Hardware
{
    public enum ArduinoModel
    {
        NanoR3,
    }
}

namespace ArduinoSketchUploader
{
    public class UploaderMain
    {
        public event Action<string> OnProgressUpdate;

        public void Upload(string hexFile, ArduinoModel model, string port)
        {
            // A Nano R3 is an ATmega328P behind the stk500v1 ("arduino") bootloader at 57600 baud.
            var psi = new ProcessStartInfo("avrdude")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var a in new[] { "-p", "atmega328p", "-c", "arduino", "-b", "57600", "-P", port, "-D", "-U", "flash:w:" + hexFile + ":i" })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            p.OutputDataReceived += (s, e) => { if (e.Data != null) OnProgressUpdate?.Invoke(e.Data + "\n"); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) OnProgressUpdate?.Invoke(e.Data + "\n"); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception("avrdude failed to flash " + hexFile + " on " + port);
        }
    }
}
