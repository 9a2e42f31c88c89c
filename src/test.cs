/*
 * Edits a copy of test.docx, setting chart cell B2 to the number 20 and cell A2 to the label test.
 */
using System.IO;

namespace chartUpdate
{
    class Program
    {

        static void Main(string[] args)
        {
            ChartUpdate chupdate = new ChartUpdate();

            // File.Copy throws if test1.docx already exists, so any old copy is removed first.
            File.Delete("test1.docx");

            File.Copy("test.docx", "test1.docx");

            chupdate.OpenTheDocuemnt("test1.docx");

            chupdate.UpdateChart("B", 2, "20", false);

            chupdate.UpdateChart("A", 2, "test", true);

            chupdate.CloseTheDocument();

        }
    }
}
