/*
 * Runs the customer-process plug-in, found through MEF by its Depict metadata, over test-plan
 * items via TestItem, then checks three things: the rows it files in DbNts3 under one DUT, the
 * requests held by the server in MessageCtrl.Sfc[0], and the socket's flags. The constructor
 * resets every shared static and builds the plan: item 1 holds the id check, group 2
 * ("one_pass_is_pass") holds two tries, and item 3 holds both uploads. Station files rows as a
 * station run would, before a test runs the plug-in over them.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Text;
using ALRATRA;
using Common.Config;
using DataBase;
using DBCtrl;
using Modules;
using NEXTAS;
using NTS3;
using Newtonsoft.Json;
using SystemComm;
using SystemComm.IPlug;
using Xunit;

// The host stand-in keeps its state in statics, and xunit runs the tests of one class one at a time.
public class PluginTests
{
    const long Dut = 7;
    /// <summary>
    /// Id 0 picks mcMac[0] in MessageCtrl.TranlateParam, and the constructor registers the server,
    /// station and camera under key 0 to match.
    /// </summary>
    readonly SocketInfo soc = new SocketInfo { Id = 0, DutId = Dut, Sn = "SN1", Sn2 = "SN2", SensorId = "S1" };
    readonly testplanItem check = Item(10, Algo(11, "sfc_check_id"));
    /// <summary>
    /// try1 and try2 are a retry pair whose item and algo ids (20/21/22, 30/31/32) are what Station
    /// rows point at; try1 marks only trulyaa for upload, while try2 marks both algos.
    /// </summary>
    readonly testplanItem try1 = Item(20, Algo(21, "trulyaa", true), Algo(22, "wait_result"));
    readonly testplanItem try2 = Item(30, Algo(31, "trulyaa", true), Algo(32, "wait_result", true));
    readonly testplanItem upload = Item(40, Algo(41, "sfc_of_upload_data"));
    readonly testplanItem upload2 = Item(45, Algo(46, "sfc_upload_data2"));
    readonly ICustomerProcess plugin = Compose();

    public PluginTests()
    {
        // Replacing the whole config undoes any test's change to mcMac; with one entry, only
        // socket Id 0 gets a mac.
        GlobalConfig.System = new SystemConfig { LotNo = "LOT", Product = "CAM", Version = "1.0", mcMac = new[] { "AA-BB" } };
        // The dictionaries are static, so rows from an earlier test would otherwise show up in
        // Rows.
        DbNts3.ItemAlgoResults.Clear();
        DbNts3.DutInfos.Clear();
        // A fresh server starts with no Requests, which the Single and Empty checks rely on.
        MessageCtrl.Sfc[0] = new SfcComm();
        MessageCtrl.Comms[0] = new StationComm();
        MachineComm.AAComm[0] = new CameraComm();
        var group = Item(2, try1, try2);
        group.property.name = "one_pass_is_pass";
        // AddTestAlgo looks up each algo's holder in CurPlan, so algo 21 is filed under item 20,
        // while an algo of an item built inside a test and left out of the plan is filed under 0.
        TestplanInfo.CurPlan = new testplan { objects = { Item(1, check), group, Item(3, upload, upload2) } };
    }

    static testplanItem Algo(uint id, string name, bool upload = false)
    {
        return new testplanItem { id = id, enable = true, is_upload_mes = upload, property = new itemProperty { name = name, classType = (int)EnumClassType.Algorithm } };
    }

    /// <summary>
    /// The text "item" + id is what the log checks match, as in "item60".
    /// </summary>
    static testplanItem Item(uint id, params testplanItem[] objects)
    {
        return new testplanItem { id = id, text = "item" + id, objects = objects.ToList() };
    }

    static ICustomerProcess Compose()
    {
        var container = new CompositionContainer(new AssemblyCatalog(typeof(NTS_CustomerProcess).Assembly));
        // Single throws unless exactly one export carries Depict "ALRATRA".
        return container.GetExports<ICustomerProcess, IDictionary<string, object>>().Single(e => (string)e.Metadata["Depict"] == "ALRATRA").Value;
    }

    /// <summary>
    /// The payload is UTF-8 JSON of algorithmData, and rows keep the order of these calls.
    /// </summary>
    static void Station(uint algoId, uint itemId, int result, string name)
    {
        var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new algorithmData { name = name, result = result }));
        DbNts3.AddItemAlgoResult(Dut, new proItemAlgoResult_Result { testPlanAlgoID = algoId, testPlanItemID = itemId, result = result, algoData = data });
    }

    bool Run(testplanItem item)
    {
        long itemId = 0;
        return plugin.TestItem(0, soc, item, ref itemId);
    }

    /// <summary>
    /// Each read copies the DUT's list, so a taken value does not change when later rows are added.
    /// </summary>
    static List<proItemAlgoResult_Result> Rows => new DbNts3().GetAllItemAlgoResultByDutid(Dut);
    static SfcComm Mes => MessageCtrl.Sfc[0];

    [Fact]
    public void Mef_exports_the_plugin_as_ALRATRA()
    {
        Assert.IsType<NTS_CustomerProcess>(Compose());
    }

    [Fact]
    public void TestItem_runs_enabled_algos_in_order_and_stops_at_the_first_failure()
    {
        var item = Item(50, Algo(51, "tcp_cmd"), Algo(52, "nope"), Algo(53, "load_sensorid"), Algo(54, "trulyaa"));
        item.objects[1].enable = false;
        // Algo 52 is disabled and skipped, and load_sensorid (53) fails with no DutInfos, so
        // trulyaa (54) never runs.
        Assert.False(Run(item));
        Assert.Equal(new long[] { 51, 53 }, Rows.Select(r => r.testPlanAlgoID));

        var stdout = System.Console.Out;
        var log = new StringWriter();
        // Logger writes to the console, so redirecting it captures the item results AddTestItem
        // logs.
        System.Console.SetOut(log);
        Assert.False(Run(Item(60)));
        var holdsGroup = Item(61, Item(62));
        Assert.False(Run(holdsGroup));
        Assert.False(Run(null));
        System.Console.SetOut(stdout);
        // 102 is ERR_TESTPLANITEM_EMPTY, counting on from 101; an item holding a group, whose
        // classType is 0, gets 101.
        Assert.Contains("item60: FAIL 102 ERR_TESTPLANITEM_EMPTY", log.ToString());
        Assert.Contains("item61: FAIL 101 ERR_TESTPLANTYPE", log.ToString());
        // None of the empty, group-holding or null runs filed an algo row.
        Assert.Equal(2, Rows.Count);
    }

    [Fact]
    public void Sfc_check_id_sends_the_unit_and_sets_the_check_flag()
    {
        Assert.True(Run(check));
        var (name, pairs) = Mes.Requests.Single();
        Assert.Equal("sfc_check_id", name);
        var expected = new Dictionary<string, string> { ["LotNo"] = "LOT", ["barcode"] = "SN1", ["barcode2"] = "SN2", ["ModulName"] = "CAM", ["sensorid"] = "S1", ["version"] = "1.0", ["mac"] = "AA-BB", ["result"] = "PASS" };
        // The request carries config, socket and mac values, with result "PASS".
        Assert.Equal(expected, pairs);
        Assert.True(soc.IsSfcCheckPass);

        soc.Sn = "";
        // An empty Sn makes the server refuse the barcode, and its message is copied into
        // ErrorString.
        Assert.False(Run(check));
        Assert.False(soc.IsSfcCheckPass);
        Assert.Equal("barcode is empty", soc.ErrorString);
    }

    [Fact]
    public void Sfc_check_mac_sends_an_empty_object_and_is_refused_without_a_mac()
    {
        var item = Item(70, Algo(71, "sfc_check_mac"));
        Assert.True(Run(item));
        Assert.Empty(Mes.Requests.Single().pairs);
        Assert.True(soc.IsSfcCheckPass);

        // The mac comes from test_param.mac, not the request body, so a blank entry is refused.
        GlobalConfig.System.mcMac = new[] { "" };
        Assert.False(Run(item));
        Assert.False(soc.IsSfcCheckPass);
        Assert.Equal("mac is empty", soc.ErrorString);
    }

    [Fact]
    public void Sfc_of_upload_data_sends_the_marked_rows_keeping_a_retry_failure_only_for_the_last_try()
    {
        // Row 22 comes after try2's rows, so the upload cannot pick the last try by row order
        // alone.
        Station(21, 20, 5, "try1");
        Station(31, 30, 5, "try2");
        Station(32, 30, 0, "wait2");
        Station(22, 20, 0, "wait1");
        // The upload requires a passed check first; the next test shows it failing without one.
        Assert.True(Run(check));
        Assert.True(Run(upload));
        var pairs = Mes.Requests.Last().pairs;
        var data = JsonConvert.DeserializeObject<List<algorithmData>>(pairs["data"]);
        // Only the last try's (item 30) upload-marked rows are sent; try1's trulyaa row is
        // dropped, even though it is marked.
        Assert.Equal(new[] { "try2:5", "wait2:0" }, data.Select(d => d.name + ":" + d.result));
        Assert.Equal("FALSE", pairs["IsGlued"]);
        // A result of 5 is not TEST_FAIL (109), so the error code stays "0" and the result PASS.
        Assert.Equal("0", pairs["error_string"]);
        Assert.Equal("PASS", pairs["result"]);

        // A test-failed row reports its own code, also when it follows a passing row or comes first.
        var fail = ((int)EnumErrorCode.TEST_FAIL).ToString();
        // A second row for algo 31 with 109 follows a passing row of the same algo and still sets
        // FAIL.
        Station(31, 30, (int)EnumErrorCode.TEST_FAIL, "try2");
        Assert.True(Run(upload));
        Assert.Equal((fail, "FAIL"), (Mes.Requests.Last().pairs["error_string"], Mes.Requests.Last().pairs["result"]));
        DbNts3.ItemAlgoResults.Clear();
        Station(31, 30, (int)EnumErrorCode.TEST_FAIL, "try2");
        Assert.True(Run(upload));
        Assert.Equal((fail, "FAIL"), (Mes.Requests.Last().pairs["error_string"], Mes.Requests.Last().pairs["result"]));
    }

    [Fact]
    public void Sfc_of_upload_data_fails_without_a_check_and_after_a_failed_step()
    {
        Assert.False(Run(upload));
        // The first upload filed NO_TEST_MES_CHECK (108), so the second sees a failed step and
        // files TEST_FAIL (109).
        Assert.False(Run(upload));
        Assert.Equal(new[] { (int)EnumErrorCode.NO_TEST_MES_CHECK, (int)EnumErrorCode.TEST_FAIL }, Rows.Select(r => r.result));
        Assert.Empty(Mes.Requests);
    }

    [Fact]
    public void Sfc_upload_data2_sends_the_raw_rows_only_for_a_dispensed_and_passed_unit()
    {
        Assert.True(Run(check));
        MachineComm.AAComm[0].CamInfo.IsDispensed = true;
        // Dispensed but not passed fails without a request; the single request is the check's.
        Assert.False(Run(upload2));
        Assert.Single(Mes.Requests);

        MachineComm.AAComm[0].CamInfo.IsDispensePass = true;
        // Serializing before the run leaves out the row upload2 files for itself.
        var rows = JsonConvert.SerializeObject(Rows);
        Assert.True(Run(upload2));
        Assert.Equal(rows, Mes.Requests.Last().pairs["data"]);
    }

    [Fact]
    public void Wait_result_fails_when_a_station_row_of_its_item_failed()
    {
        Station(21, 20, 5, "try1");
        Station(31, 30, 0, "try2");
        // Row 21's result 5 is under item 20, so wait_result files ERR_CHECK_TESTITEM_RESULT (106)
        // as the last row.
        Assert.False(Run(try1));
        Assert.Equal((int)EnumErrorCode.ERR_CHECK_TESTITEM_RESULT, Rows.Last().result);
        Assert.True(Run(try2));
    }

    [Fact]
    public void Load_sensorid_reads_the_dut_info_and_fails_without_it()
    {
        var item = Item(80, Algo(81, "load_sensorid"));
        DbNts3.DutInfos[Dut] = new List<proDutInfo_Result> { new proDutInfo_Result { SensorID = "SEN-9" } };
        Assert.True(Run(item));
        Assert.Equal("SEN-9", soc.SensorId);

        soc.DutId = 8;
        // DUT 8 has no info, so the failure row goes under DUT 8, not Dut.
        Assert.False(Run(item));
        Assert.Equal((int)EnumErrorCode.SENSORID_NOT_FOUND, new DbNts3().GetAllItemAlgoResultByDutid(8).Single().result);
    }

    [Fact]
    public void Pass_through_algos_are_recorded_and_an_unknown_name_is_a_configuration_error()
    {
        Assert.True(Run(Item(90, Algo(91, "tcp_cmd"), Algo(92, "TrulyAA"))));
        Assert.False(Run(Item(95, Algo(96, "unknown"))));
        // The mixed-case TrulyAA passes as well, and an unknown name files ERR_ALGO_CMD_CONFIGURE
        // (105).
        Assert.Equal(new[] { "tcp_cmd:0", "TrulyAA:0", "unknown:" + (int)EnumErrorCode.ERR_ALGO_CMD_CONFIGURE }, Rows.Select(r => r.algoName + ":" + r.result));
    }
}
