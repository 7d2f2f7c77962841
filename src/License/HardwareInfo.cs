/*
 * Derives a stable machine code from a SHA-256 hash of the machine ID file, the machine name, the
 * OS platform and the processor count, computed once and then cached in a static field for the
 * process.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace License
{
    /// <summary>
    /// 本机硬件信息：由本机的标识（机器ID、机器名、操作系统、处理器数）算出固定的本机代码，用来申请和核对许可证
    /// </summary>
    public static class HardwareInfo
    {
        static string machineCode;

        /// <summary>
        /// 本机代码，形如 XXXX-XXXX-XXXX-XXXX-XXXX（不含"."）
        /// </summary>
        public static string GetMachineCode()
        {
            if (machineCode != null)
            {
                return machineCode;
            }
            string machineId = "";
            // The first file that exists wins; if neither exists or reading fails, the ID part
            // stays empty and the code rests on the other three values.
            foreach (string idPath in new string[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    if (File.Exists(idPath))
                    {
                        machineId = File.ReadAllText(idPath).Trim();
                        break;
                    }
                }
                catch (Exception)
                {
                }
            }
            string identity = machineId + "|" + Environment.MachineName + "|" + Environment.OSVersion.Platform + "|" + Environment.ProcessorCount;
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(identity));
            }
            StringBuilder code = new StringBuilder();
            // Takes the first 10 hash bytes as 20 hex digits, with a dash before bytes 2, 4, 6 and
            // 8, giving five groups of four.
            for (int i = 0; i < 10; i++)
            {
                if (i > 0 && i % 2 == 0)
                {
                    code.Append('-');
                }
                code.Append(hash[i].ToString("X2"));
            }
            machineCode = code.ToString();
            return machineCode;
        }
    }
}
