/*
 * Holds the command-line options parsed through the CommandLine library, and works out from them
 * whether the app should connect at startup.
 */
using System;
using CommandLine;

public class Options
{
    [Option('w', "width", Required = false, HelpText = "Window width (>= 200).")]
    public int? Width { get; set; }

    [Option('h', "height", Required = false, HelpText = "Window height (>= 200).")]
    public int? Height { get; set; }

    [Option("connect", Required = false, HelpText = "Connect on startup.")]
    public bool Connect { get; set; }

    [Value(0, Required = false, HelpText = "Path to .vpc config file.")]
    public string VpcFile { get; set; }

    /// <summary>
    /// True only when the positional path ends in .vpc in any letter case, as with config.VPC;
    /// whether the file exists is not checked.
    /// </summary>
    public bool HasValidVpcFile =>
        !string.IsNullOrWhiteSpace(VpcFile) &&
        System.IO.Path.GetExtension(VpcFile)
            .Equals(".vpc", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A valid .vpc path alone turns on auto-connect, even without --connect.
    /// </summary>
    public bool ShouldAutoConnect => Connect || HasValidVpcFile;
}
