using System;

/// <summary>Prints the activation status, verifying the first argument as a code when given.</summary>
static class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine(WechatFeatureLicense.Status(args.Length > 0 ? args[0] : null));
        Console.WriteLine(WechatFeatureLicense.Allowed());
    }
}
