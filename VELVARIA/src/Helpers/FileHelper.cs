/*
 * Small file-system helpers: one makes sure a folder exists, the other asks the user for a path
 * with a Windows Forms save dialog and writes the given bytes there.
 */
using System.IO;
using System.Windows.Forms;

namespace VELVARIA.Helpers
{
    public static class FileHelper
    {
        public static void CreateDirectoryIfNotExists(string path)
        {
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
        }

        public static void SaveXML(string defaultFileName, byte[] XML)
        {
            using (SaveFileDialog saveShiftDialog = new SaveFileDialog())
            {
                saveShiftDialog.Filter = "XML-File | *.xml";
                saveShiftDialog.FileName = defaultFileName;

                // Cancelling or closing the dialog returns without writing anything.
                if (saveShiftDialog.ShowDialog() != DialogResult.OK)
                    return;

                File.WriteAllBytes(saveShiftDialog.FileName, XML);
            }
        }
    }
}
