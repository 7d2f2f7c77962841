/*
 * Installs a license file and later reads it back as the space layout. ImportLicense and
 * ParseSpace both get their location from GetLicensePath, which picks the folder by whether the
 * code runs in the player. ParseSpace reads the JSON and decodes both Base64 fields, then parses
 * the layout. It checks the machine code against this machine first and verifies the signature
 * over the decoded bytes last. Every rejection logs its reason and returns null, so callers only
 * need a null check.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SpacePlayer
{
    /// <summary>
    /// 许可证工具：导入许可证文件，解析并验证已安装的许可证。
    /// 许可证（.lic）是JSON：space为空间布局(BaseSpace)的JSON的Base64，signature为制作方用私钥对这段数据做的ECDSA P-256/SHA-256签名的Base64。
    /// 只有机器码与本机代码一致、签名能用制作方的公钥验证通过时，才返回许可证中的空间布局
    /// </summary>
    public static class SpacePlayerLicUtility
    {
        /// <summary>
        /// 制作方的公钥（SubjectPublicKeyInfo的Base64）。制作方的密钥不在本代码中，这里为空，因此任何许可证都无法通过签名验证
        /// </summary>
        const string makerPublicKey = "";
        const string licenseFileName = "SpacePlayer.lic";

        [Serializable]
        class LicenseFile
        {
            public string space;
            public string signature;
        }

        /// <summary>
        /// 已安装许可证的位置：播放器中在persistentDataPath，编辑器和独立发布程序在streamingAssetsPath
        /// </summary>
        static string GetLicensePath(bool inPlayer)
        {
            // Import and parse must pass the same inPlayer value, or they look in different
            // folders.
            return Path.Combine(inPlayer ? Application.persistentDataPath : Application.streamingAssetsPath, licenseFileName);
        }

        /// <summary>
        /// 把选中的许可证文件复制到ParseSpace读取的位置，replaceOld为真时替换旧的许可证
        /// </summary>
        public static void ImportLicense(string path, bool replaceOld)
        {
            // With no manager instance, inPlayer is false and the file goes to
            // streamingAssetsPath.
            bool inPlayer = SpacePlayerManager.Instance != null && SpacePlayerManager.Instance.inPlayer;
            string licPath = GetLicensePath(inPlayer);
            if (!File.Exists(path))
            {
                Debug.Log("导入许可证失败：文件不存在 " + path);
                return;
            }
            // An installed license is only overwritten when replaceOld is true; otherwise the call
            // just logs and returns.
            if (File.Exists(licPath) && !replaceOld)
            {
                Debug.Log("已有许可证，未替换：" + licPath);
                return;
            }
            try
            {
                // CreateDirectory does nothing when the folder already exists, and Copy overwrites
                // because replacement was already decided above.
                Directory.CreateDirectory(Path.GetDirectoryName(licPath));
                File.Copy(path, licPath, true);
                Debug.Log("许可证已导入：" + licPath);
            }
            catch (Exception e)
            {
                // Errors are only logged; the method returns void, so the outcome shows up only in
                // the log.
                Debug.Log("导入许可证失败：" + e.Message);
            }
        }

        /// <summary>
        /// 读取并验证已安装的许可证，返回其中的空间布局；许可证不存在、损坏、不属于本机或签名验证不通过时返回null
        /// </summary>
        public static BaseSpace ParseSpace(bool inPlayer)
        {
            string licPath = GetLicensePath(inPlayer);
            if (!File.Exists(licPath))
            {
                Debug.Log("许可证无效：没有找到许可证文件 " + licPath);
                return null;
            }

            byte[] spaceBytes;
            byte[] signature;
            BaseSpace space;
            try
            {
                // A missing JSON field leaves its string null, and Convert.FromBase64String(null)
                // throws, so absent fields end up in the catch below.
                LicenseFile lic = JsonUtility.FromJson<LicenseFile>(File.ReadAllText(licPath));
                spaceBytes = Convert.FromBase64String(lic.space);
                signature = Convert.FromBase64String(lic.signature);
                // spaceBytes is kept as raw bytes because the signature covers these exact bytes,
                // not a re-serialised layout.
                space = JsonUtility.FromJson<BaseSpace>(Encoding.UTF8.GetString(spaceBytes));
            }
            catch (Exception e)
            {
                Debug.Log("许可证无效：文件无法读取、已损坏或被改动（" + e.Message + "）");
                return null;
            }
            // A signature field holding an empty Base64 string decodes to zero bytes and is
            // rejected here.
            if (space == null || string.IsNullOrEmpty(space.machineCode) || signature.Length == 0)
            {
                Debug.Log("许可证无效：文件无法读取、已损坏或被改动（缺少空间布局、机器码或签名）");
                return null;
            }

            string localCode = License.HardwareInfo.GetMachineCode();
            // Ordinal, case-sensitive string comparison.
            if (space.machineCode != localCode)
            {
                Debug.Log("许可证无效：它属于另一台机器（" + space.machineCode + "），本机代码为 " + localCode);
                return null;
            }

            // VerifySignature logs its own reason, so nothing is logged here.
            if (!VerifySignature(spaceBytes, signature))
            {
                return null;
            }
            return space;
        }

        /// <summary>
        /// 用制作方的公钥验证签名
        /// </summary>
        static bool VerifySignature(byte[] data, byte[] signature)
        {
            if (string.IsNullOrEmpty(makerPublicKey))
            {
                Debug.Log("许可证无效：无法验证签名，本程序中没有制作方的公钥");
                return false;
            }
            try
            {
                using (ECDsa ecdsa = ECDsa.Create())
                {
                    // Expects a DER-encoded SubjectPublicKeyInfo; the out value (bytes read) is
                    // discarded.
                    ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(makerPublicKey), out _);
                    // VerifyData hashes the data with SHA-256 itself; by default .NET expects the
                    // fixed-length r||s signature format rather than DER.
                    if (ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.Log("许可证无效：无法验证签名（" + e.Message + "）");
                return false;
            }
            // Reached only when VerifyData returned false without throwing.
            Debug.Log("许可证无效：签名与制作方的公钥不符");
            return false;
        }
    }
}
