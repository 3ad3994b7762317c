/*
 * Tests ProjectInstaller.GetServiceName against the .config beside its assembly, and the edge
 * cases of the string helpers.
 */
using System.IO;
using EInvoice;
using Xunit;

namespace EInvoice.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void GetServiceName_ReadsTheExeConfigAndFallsBackToEInvoice()
        {
            string config = typeof(ProjectInstaller).Assembly.Location + ".config";
            string kept = File.ReadAllText(config);
            try
            {
                File.WriteAllText(config, "<configuration><appSettings><add key=\"ServiceName\" value=\"EInvoiceBranch2\" /></appSettings></configuration>");
                Assert.Equal("EInvoiceBranch2", new ProjectInstaller().GetServiceName());
                // With the file gone, the name falls back to EInvoice; finally restores the
                // original text for other tests.
                File.Delete(config);
                Assert.Equal("EInvoice", new ProjectInstaller().GetServiceName());
            }
            finally { File.WriteAllText(config, kept); }
        }

        [Fact]
        public void StringTxt_MarkersAndLengthsBeyondTheString()
        {
            Assert.Equal("b", "a[b]c".Mid("[", "]"));
            Assert.Equal("", "abc".Mid("[", "]"));
            // Between keeps the opening marker and, with no closing one, runs to the end.
            Assert.Equal("[b", "a[b]c".Between("[", "]"));
            Assert.Equal("[bc", "a[bc".Between("[", "]"));
            Assert.Equal("ice", "invoice".Right(3));
            Assert.Equal("invoice", "invoice".Right(20));
            Assert.Equal("invoice", "invoice".Left(20));
            Assert.Equal("", ((string)null).Left(2));
        }
    }
}
