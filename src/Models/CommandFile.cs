/*
 * Shape of the YAML command file: title, wrapped key, environment items and the process to launch.
 */
using System.Collections.Generic;

namespace Qrs.App.Qrs.Cli.Models;

public class CommandFile
{
    public string Title { get; set; }
    public string DekId { get; set; }
    public string Key { get; set; }
    public List<EnvironmentItem> Environment { get; set; }
    public string ProcessType { get; set; }
    public string ProcessFile { get; set; }
    public string ProcessArguments { get; set; }
}
