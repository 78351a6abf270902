// Stand-in for kernel32.dll's resource-update API (BeginUpdateResource, UpdateResource, EndUpdateResource), which
// SCWebService.cs declared as P/Invokes and CreateClientInstallPackage uses to embed the package files into
// ClientSetup.exe. This machine has no kernel32 and the template ClientSetup.exe is a blank placeholder, so the
// resources are kept as a zip archive appended to the file: one entry "TYPE/NAME" per resource (e.g.
// "CUSTOM/SCCOMM.XML"; the language is not kept). `unzip -l ClientSetup.exe` lists them. Compiled into the server
// (csproj item); the calls in SCWebService.InstallPackageAndReports.cs resolve to these members.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace DALRITRO.Server.WindowsService
{
    public partial class SCWebService
    {
        /// <summary>
        /// Starts an update of the file's resources; the handle holds the resources queued for it.
        /// </summary>
        private static IntPtr BeginUpdateResource(string pFileName, bool bDeleteExistingResources)
        {
            var update = new KeyValuePair<string, Dictionary<string, byte[]>>(pFileName, new Dictionary<string, byte[]>());
            return GCHandle.ToIntPtr(GCHandle.Alloc(update));
        }

        /// <summary>
        /// Queues a resource (the first cbData bytes of lpData); non-zero on success.
        /// </summary>
        private static int UpdateResource(IntPtr hUpdate, StringBuilder lpType, StringBuilder lpName, short wLanguage, byte[] lpData, int cbData)
        {
            var update = (KeyValuePair<string, Dictionary<string, byte[]>>)GCHandle.FromIntPtr(hUpdate).Target;
            var data = new byte[cbData];
            Array.Copy(lpData, data, cbData);
            update.Value[lpType + "/" + lpName] = data;
            return 1;
        }

        /// <summary>
        /// Writes the queued resources to the file (unless fDiscard) and frees the handle; non-zero on success.
        /// </summary>
        private static int EndUpdateResource(IntPtr hUpdate, bool fDiscard)
        {
            GCHandle handle = GCHandle.FromIntPtr(hUpdate);
            var update = (KeyValuePair<string, Dictionary<string, byte[]>>)handle.Target;
            handle.Free();
            if (!fDiscard)
            {
                using (var file = new FileStream(update.Key, FileMode.Open, FileAccess.ReadWrite))
                {
                    file.Seek(0, SeekOrigin.End);
                    using (var archive = new ZipArchive(file, ZipArchiveMode.Create))
                    {
                        foreach (KeyValuePair<string, byte[]> resource in update.Value)
                        {
                            using (Stream entry = archive.CreateEntry(resource.Key).Open())
                            {
                                entry.Write(resource.Value, 0, resource.Value.Length);
                            }
                        }
                    }
                }
            }
            return 1;
        }
    }
}
