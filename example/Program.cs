// Plays the service's part: creates the module's Entry, then reads a line at a time from standard
// input and hands it on as a client's pipe command or a display change (see README.md).
using MIRIVO.Bg.CommonLib.BackgroundSysPipe;
using MIRIVO.Sys.CommonLib.DisplayStateHelper;
using MIRIVO.Sys.DisplayControl;
using MIRIVO.Sys.DisplayControl.Enums;
using System;

var entry = new Entry();

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var word = words.Length > 1 ? words[1] : "";
    switch (words.Length > 0 ? words[0] : "")
    {
        case "elp":
            SysPipeServer.Receive(Command.RequestElpOnOff, word == "on" ? true : word == "off" ? false : word);
            break;
        case "support":
            SysPipeServer.Receive(Command.RequestElpSupport, null);
            break;
        case "display":
            DisplayStateHelper.ChangeState(word == "on" ? DisplayState.TargetOn : DisplayState.TargetOff);
            break;
        case "validate":
            Console.WriteLine($"ValidateElpCmd = {Model(word).ValidateElpCmd(words.Length > 2 && words[2] == "on")}");
            break;
        case "test":
            Console.WriteLine($"TestRawSampleCode = {Model(word).TestRawSampleCode()}");
            break;
        case "":
            break;
        default:
            Console.Error.WriteLine($"unknown input: {line}");
            break;
    }
}

entry.Terminated();

// The model that the module's factory gives for a vendor typed as "intel" or "amd".
static IElpModel Model(string vendor) => ElpFactory.GetInstance(Enum.Parse<VideoControllerType>(vendor, true));
