// Does the host's part: sets up one socket from the JSON file named on the command line, loads the
// plug-in with MEF and runs every item of the test plan through it.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Common.Config;
using DataBase;
using DBCtrl;
using Modules;
using NEXTAS;
using NTS3;
using Newtonsoft.Json;
using SystemComm.IPlug;

// Reads a Unit from the JSON file at args[0] and copies its parts into static tables keyed by the
// socket's DutId or Id, all before the first TestItem call. It then walks the plan's groups and
// items in order, printing PASS or FAIL with the socket's ErrorString.
var unit = JsonConvert.DeserializeObject<Unit>(File.ReadAllText(args[0]));
var soc = unit.Socket;
GlobalConfig.System = unit.Settings;
TestplanInfo.CurPlan = unit.Testplan;
DbNts3.DutInfos[soc.DutId] = new List<proDutInfo_Result> { new proDutInfo_Result { SensorID = unit.SensorID } };
DbNts3.ItemAlgoResults[soc.DutId] = unit.Results;
MessageCtrl.Sfc[soc.Id] = new SfcComm();
MessageCtrl.Comms[soc.Id] = new StationComm();
MachineComm.AAComm[soc.Id] = new CameraComm { CamInfo = unit.Camera };

var container = new CompositionContainer(new DirectoryCatalog(AppContext.BaseDirectory, "CustomerProcess.dll"));
// Single throws unless exactly one export has Depict "ALRATRA".
var plugin = container.GetExports<ICustomerProcess, IDictionary<string, object>>().Single(e => (string)e.Metadata["Depict"] == "ALRATRA").Value;
foreach (var group in TestplanInfo.CurPlan.objects)
{
    foreach (var item in group.objects)
    {
        // Reset to 0 for each item; TestItem may set it through ref, but the value is not read
        // afterwards.
        long itemId = 0;
        bool pass = plugin.TestItem(0, soc, item, ref itemId);
        Console.WriteLine($"{item.text}: {(pass ? "PASS" : "FAIL " + soc.ErrorString)}");
    }
}

/// <summary>
/// Newtonsoft fills these properties by matching names case-insensitively, so a property absent
/// from the JSON stays null.
/// </summary>
class Unit
{
    public SystemConfig Settings { get; set; }
    public SocketInfo Socket { get; set; }
    public string SensorID { get; set; }
    public CameraInfo Camera { get; set; }
    public List<proItemAlgoResult_Result> Results { get; set; }
    public testplan Testplan { get; set; }
}
