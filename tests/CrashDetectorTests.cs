using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrashDetector.Tests
{
    public class CrashDetectorTests : IDisposable
    {
        const string FaultStart = "++ MbedOS Fault Handler ++\r\n";
        const string RebootLine = "= System will be rebooted due to a fatal error =\r\n";
        static readonly string[] Noise = { "Booting firmware v1.2\r\n", "sensor: ready\r\n" };
        static readonly string[] Dump = { FaultStart, "SP   : 0007FFF0\r\n", "LR   : 00001005\r\n", "PC   : 0000100A\r\n", "-- MbedOS Fault Handler --\r\n", RebootLine };

        public void Dispose()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                form.Close();
            }
        }

        static CrashHelperForm[] HelperForms()
        {
            return Application.OpenForms.OfType<CrashHelperForm>().ToArray();
        }

        static void Send(CrashDetector detector, params string[] lines)
        {
            foreach (string line in lines)
            {
                detector.Dispatch(line);
            }
        }

        [Fact]
        public void EachFaultDumpOpensOneHelperForm()
        {
            CrashDetector detector = new CrashDetector();
            Send(detector, Noise);
            Assert.Empty(HelperForms());
            Send(detector, Dump);
            Assert.Single(HelperForms());
            Send(detector, Noise.Concat(Dump).ToArray());
            Assert.Equal(2, HelperForms().Length);
            Send(detector, RebootLine);
            Assert.Equal(3, HelperForms().Length);
        }
    }
}
