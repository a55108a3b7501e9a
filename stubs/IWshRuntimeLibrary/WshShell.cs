// Stand-in for Windows Script Host's shortcut object (the IWshRuntimeLibrary COM library),
// which is not on this system. It holds only what Bratalix calls: WshShell.CreateShortcut(path)
// and IWshShortcut.TargetPath, read from the .lnk file itself (the Shell Link format's
// LinkInfo local base path followed by its common path suffix).
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; }
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink) => new WshShortcut(pathLink);
    }

    internal class WshShortcut : IWshShortcut
    {
        private const int HasLinkTargetIdList = 0x1;
        private const int HasLinkInfo = 0x2;
        private const int VolumeIdAndLocalBasePath = 0x1;

        public WshShortcut(string pathLink)
        {
            TargetPath = File.Exists(pathLink) ? ReadTarget(File.ReadAllBytes(pathLink)) : "";
        }

        public string TargetPath { get; }

        private static string ReadTarget(byte[] link)
        {
            // A shell link starts with a 0x4C-byte header; its flags say which structures follow.
            if (link.Length < 0x4C || System.BitConverter.ToInt32(link, 0) != 0x4C)
                return "";
            int flags = System.BitConverter.ToInt32(link, 0x14);
            int offset = 0x4C;
            if ((flags & HasLinkTargetIdList) != 0)
                offset += 2 + System.BitConverter.ToUInt16(link, offset);
            if ((flags & HasLinkInfo) == 0 || offset + 28 > link.Length)
                return "";
            int linkInfoFlags = System.BitConverter.ToInt32(link, offset + 8);
            if ((linkInfoFlags & VolumeIdAndLocalBasePath) == 0)
                return "";
            string basePath = ReadString(link, offset + System.BitConverter.ToInt32(link, offset + 16));
            string suffix = ReadString(link, offset + System.BitConverter.ToInt32(link, offset + 24));
            return basePath + suffix;
        }

        private static string ReadString(byte[] link, int start)
        {
            int end = start;
            while (end < link.Length && link[end] != 0)
                end++;
            return Encoding.Default.GetString(link, start, end - start);
        }
    }
}
