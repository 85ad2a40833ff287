/*
 * Decides whether automatic order collection is unlocked by checking a stored token against this
 * machine. Verify splits a token into a header, a base64url body of eight pipe-separated fields
 * and a DER signature, checks fixed fields and the device code, checks the signature with a
 * built-in ECDSA key over SHA-256, then checks issue and expiry times against the clock. Allowed
 * and Status share one lock; Status can verify and save a new token, then re-reads the saved file
 * to report expiry.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>微信自动收单独立激活。</summary>
static class WechatFeatureLicense
{
    static readonly object Sync = new object();
    static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvbeNoStatsClient", "WechatLicense");
    static string LicensePath => Path.Combine(Folder, "license.txt");

    static string Device
    {
        get
        {
            string guid = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", ""));
            if (string.IsNullOrWhiteSpace(guid)) throw new Exception("无法取得本机设备码");
            // The hex digest has 64 characters; its first 32 follow the prefix, giving a
            // 35-character code.
            using (SHA256 sha = SHA256.Create())
                return "QS-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("qss-wechat:" + guid))).Replace("-", "").Substring(0, 32);
        }
    }

    static byte[] Decode(string s)
    {
        // Maps base64url to standard base64 and restores padding, so a 10-character part is padded
        // to 12.
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '='));
    }
    static byte[] Signature(byte[] der)
    {
        // The single length byte must cover everything after the two-byte header.
        if (der.Length < 8 || der.Length > 72 || der[0] != 0x30 || der[1] != der.Length - 2) throw new Exception("授权签名格式无效");
        byte[] raw = new byte[64];
        int offset = 2;
        // Each pass reads one INTEGER, r then s, and right-aligns it in its 32-byte half, so a
        // 31-byte value keeps a leading zero.
        for (int i = 0; i < 2; i++)
        {
            if (offset + 2 > der.Length || der[offset++] != 0x02) throw new Exception("授权签名无效");
            int len = der[offset++];
            if (len < 1 || len > 33 || offset + len > der.Length) throw new Exception("授权签名无效");
            // A 33-byte integer must start with a zero sign byte, which is skipped.
            if (len == 33)
            {
                if (der[offset++] != 0) throw new Exception("授权签名无效");
                len--;
            }
            Buffer.BlockCopy(der, offset, raw, i * 32 + 32 - len, len);
            offset += len;
        }
        // Trailing bytes after s are rejected.
        if (offset != der.Length) throw new Exception("授权签名无效");
        return raw;
    }
    static long Verify(string token)
    {
        string[] p = token.Trim().Split('.');
        if (p.Length != 3 || p[0] != "QSL1") throw new Exception("授权码格式无效");
        byte[] body = Decode(p[1]);
        string[] f = Encoding.UTF8.GetString(body).Split('|');
        // Fields 3 and 7 are not checked here.
        if (f.Length != 8 || f[0] != "QSL1" || f[2] != "369832f682dfe09a" || (f[1] != "cn.cyronor.stats" && f[1] != "cn.cyronor.stats.wechat")) throw new Exception("请用本窗口显示的设备码生成激活码");
        if (f[4] != Device) throw new Exception("授权码与本机设备不匹配");
        long issued, expiry;
        // Times are Unix seconds; expiry must follow issue and stay under a fixed ceiling.
        if (!long.TryParse(f[5], out issued) || !long.TryParse(f[6], out expiry) || issued <= 0 || expiry <= issued || expiry > 253402300799L) throw new Exception("授权期限无效");
        const string PublicKeyBase64 = "RUNTMSAAAAAuK4CyDQ9xwpCNvEXgEHEHj4MN3V348Ls3ICdEsq0IwXOF0P0p6M+S48HyhJ143H5eYbYYqvMNJ+FY+wDHcq/P";
        using (CngKey key = CngKey.Import(Convert.FromBase64String(PublicKeyBase64), CngKeyBlobFormat.EccPublicBlob))
        using (ECDsaCng ecdsa = new ECDsaCng(key))
        {
            ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
            // ECDsaCng takes r and s concatenated, hence the DER conversion.
            if (!ecdsa.VerifyData(body, Signature(Decode(p[2])))) throw new Exception("授权签名验证失败");
        }
        long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        // Tolerates five minutes of clock skew before the issue time.
        if (issued > now + 300) throw new Exception("授权尚未生效，请检查系统时间");
        if (now >= expiry) throw new Exception("微信自动收单授权已到期");
        return expiry;
    }

    public static bool Allowed()
    {
        // Any failure, including a missing file, means not allowed.
        lock (Sync) { try { Verify(File.ReadAllText(LicensePath)); return true; } catch { return false; } }
    }
    public static string Status(string token = null)
    {
        lock (Sync)
        {
            try
            {
                if (token != null)
                {
                    // A new token is saved only after it verifies, so a rejected one never
                    // replaces the stored licence.
                    if (token.Length > 4096) throw new Exception("授权码过长");
                    Verify(token);
                    Directory.CreateDirectory(Folder);
                    File.WriteAllText(LicensePath, token.Trim());
                }
                long expiry = Verify(File.ReadAllText(LicensePath));
                return new JavaScriptSerializer().Serialize(new { valid = true, device = Device, expires = expiry });
            }
            catch (Exception e)
            {
                // With no saved file and no new token, a fixed not-yet-licensed message replaces
                // the error.
                string m = File.Exists(LicensePath) || token != null ? e.Message : "微信自动收单尚未授权";
                return new JavaScriptSerializer().Serialize(new { valid = false, device = Device, reason = m });
            }
        }
    }
}
