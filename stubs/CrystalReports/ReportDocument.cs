// Stand-in for the Crystal Reports runtime (CrystalDecisions.*), which is a renderer that cannot be
// had here. It carries only the members the service calls: ExportToDisk writes a small valid PDF
// that lists the rows of the data source it was given, one line per row.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace CrystalDecisions.Shared
{
    /// <summary>
    /// Load must come before ExportToDisk. ExportToDisk writes a single PDF page holding the report
    /// file name, then each table's name and rows. Close clears the loaded path, so a later export
    /// throws.
    /// </summary>
    public enum ExportFormatType
    {
        PortableDocFormat
    }
}

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ReportDocument
    {
        private string mReportFile = "";
        private DataSet mData = new DataSet();

        /// <summary>Fails, as the real runtime does, when the report file is missing.</summary>
        public void Load(string filename)
        {
            if (!File.Exists(filename)) throw new FileNotFoundException("Load report failed.", filename);
            mReportFile = filename;
        }

        public void SetDataSource(DataSet dataSet)
        {
            mData = dataSet;
        }

        /// <summary>
        /// Ignores both arguments, unlike the Crystal Reports runtime, which applies these
        /// credentials to the report's database connections.
        /// </summary>
        public void SetDatabaseLogon(string user, string password)
        {
        }

        public void ExportToDisk(CrystalDecisions.Shared.ExportFormatType formatType, string fileName)
        {
            if (mReportFile == "") throw new InvalidOperationException("Load report failed.");
            List<string> lLines = new List<string> { Path.GetFileName(mReportFile) };
            foreach (DataTable lTable in mData.Tables)
            {
                lLines.Add(lTable.TableName);
                foreach (DataRow lRow in lTable.Rows)
                    lLines.Add(string.Join(" | ", lRow.ItemArray));
            }
            File.WriteAllBytes(fileName, Pdf(lLines));
        }

        public void Close()
        {
            mReportFile = "";
        }

        private static byte[] Pdf(List<string> lines)
        {
            StringBuilder lText = new StringBuilder("BT /F1 9 Tf 11 TL 40 800 Td\n");
            foreach (string lLine in lines)
                lText.Append("(" + lLine.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '\n");
            lText.Append("ET");
            string[] lObjects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Length " + Encoding.ASCII.GetByteCount(lText.ToString()) + " >>\nstream\n" + lText + "\nendstream"
            };
            StringBuilder lPdf = new StringBuilder("%PDF-1.4\n");
            List<int> lOffsets = new List<int>();
            for (int i = 0; i < lObjects.Length; i++)
            {
                lOffsets.Add(Encoding.ASCII.GetByteCount(lPdf.ToString()));
                lPdf.Append((i + 1) + " 0 obj\n" + lObjects[i] + "\nendobj\n");
            }
            int lXref = Encoding.ASCII.GetByteCount(lPdf.ToString());
            lPdf.Append("xref\n0 " + (lObjects.Length + 1) + "\n0000000000 65535 f \n");
            foreach (int lOffset in lOffsets) lPdf.Append(lOffset.ToString("D10") + " 00000 n \n");
            lPdf.Append("trailer\n<< /Size " + (lObjects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + lXref + "\n%%EOF\n");
            return Encoding.ASCII.GetBytes(lPdf.ToString());
        }
    }
}
