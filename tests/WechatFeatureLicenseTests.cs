/*
 * Tests check that WechatFeatureLicense.Status reports a specific reason for each faulty code,
 * that refused codes leave no licence file, and that Allowed stays false. A static constructor
 * points XDG_DATA_HOME at a fresh temp folder so licence files live there. Status parses the
 * returned JSON into a dictionary, and Code builds a "QSL1." code from a pipe-joined payload plus
 * a DER signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class WechatFeatureLicenseTests
{
    // Mono takes LocalApplicationData from XDG_DATA_HOME: keep the licence out of the user folder.
    static readonly string Data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    static readonly string LicensePath = Path.Combine(Data, "EvbeNoStatsClient", "WechatLicense", "license.txt");
    static WechatFeatureLicenseTests() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data); }

    static Dictionary<string, object> Status(string code = null) =>
        new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(WechatFeatureLicense.Status(code));

    static string Reason(string code) => (string)Status(code)["reason"];

    /// <summary>
    /// The default signature is a well-formed DER sequence of two 32-byte integers, so default
    /// codes pass format checks but fail verification.
    /// </summary>
    static string Code(string device, string times = "1700000000|4102444800", byte[] signature = null, string app = "cn.cyronor.stats") =>
        "QSL1." + Convert.ToBase64String(Encoding.UTF8.GetBytes("QSL1|" + app + "|369832f682dfe09a|x|" + device + "|" + times + "|x"))
        + "." + Convert.ToBase64String(signature ?? Der(0x30, Integer(32, 1), Integer(32, 1)));

    static byte[] Integer(int length, byte first)
    {
        // DER INTEGER: tag 0x02, length, then the first byte followed by ones; Integer(33, 0)
        // gives 02 21 00 and 32 ones.
        var b = new List<byte> { 0x02, (byte)length, first };
        for (int i = 1; i < length; i++) b.Add(1);
        return b.ToArray();
    }

    static byte[] Der(byte tag, params byte[][] parts)
    {
        var b = new List<byte> { tag, 0 };
        foreach (byte[] part in parts) b.AddRange(part);
        // The length is patched in after the parts are added and fits one byte only below 128; two
        // Integer(32, 1) parts give 68.
        b[1] = (byte)(b.Count - 2);
        return b.ToArray();
    }

    [Fact]
    public void NothingSavedIsNotActivated()
    {
        var status = Status();
        Assert.False((bool)status["valid"]);
        Assert.Matches("^QS-[0-9A-F]{32}$", (string)status["device"]);
        Assert.Equal("微信自动收单尚未授权", status["reason"]);
        Assert.False(WechatFeatureLicense.Allowed());
    }

    [Fact]
    public void RefusesBadCodesAndSavesNothing()
    {
        string device = (string)Status()["device"];
        Assert.Equal("授权码格式无效", Reason(""));
        Assert.Equal("授权码过长", Reason(new string('A', 4097)));
        // Only the version prefix changes; the rest of the code stays valid.
        Assert.Equal("授权码格式无效", Reason("QSL2" + Code(device).Substring(4)));
        Assert.Equal("请用本窗口显示的设备码生成激活码", Reason(Code(device, app: "cn.other")));
        Assert.Equal("授权码与本机设备不匹配", Reason(Code("QS-" + new string('0', 32))));
        Assert.Equal("授权期限无效", Reason(Code(device, "0|4102444800")));
        Assert.Equal("授权期限无效", Reason(Code(device, "1700000000|253402300800")));
        Assert.False(File.Exists(LicensePath));
    }

    [Fact]
    public void SignatureRules()
    {
        string device = (string)Status()["device"];
        // Tag 0x31 replaces the expected sequence tag 0x30.
        Assert.Equal("授权签名格式无效", Reason(Code(device, signature: Der(0x31, Integer(32, 1), Integer(32, 1)))));
        Assert.Equal("授权签名无效", Reason(Code(device, signature: Der(0x30, Integer(33, 1), Integer(32, 1)))));
        Assert.Equal("授权签名无效", Reason(Code(device, signature: Der(0x30, Integer(32, 1), Integer(32, 1), new byte[] { 0 }))));
        // A leading zero makes the 33-byte integer acceptable, so this code gets past the format
        // checks and fails only at verification.
        Assert.Equal("授权签名验证失败", Reason(Code(device, signature: Der(0x30, Integer(33, 0), Integer(32, 1)))));
    }

    [Fact]
    public void SavedLicenceThatFailsIsRefusedWithItsReason()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LicensePath));
        // The saved code names a device that differs from this machine's device.
        File.WriteAllText(LicensePath, Code("QS-" + new string('0', 32)));
        try
        {
            Assert.False(WechatFeatureLicense.Allowed());
            Assert.Equal("授权码与本机设备不匹配", Status()["reason"]);
        }
        finally { File.Delete(LicensePath); }
    }
}
