// Stand-in for the host test program that loads the plug-in: the types and services it hands the
// plug-in, kept in memory, with plain stand-ins of the shop-floor (MES) server, the station and the
// machine's camera. Only the members the plug-in calls are here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Common.Config;
using DataBase;
using DBCtrl;
using Log;
using Modules;
using NEXTAS;
using NTS3;
using Newtonsoft.Json;
using SystemComm;

namespace SystemComm
{
    public class response
    {
        public int Result { get; set; }
        public string Message { get; set; } = "";
    }

    public class test_param
    {
        public string name { get; set; }
        public string mac { get; set; }
        public byte[] Params { get; set; }
    }

    public enum EnumErrorCode
    {
        ERR_TESTPLANTYPE = 101,
        ERR_TESTPLANITEM_EMPTY,
        ERR_TESTPLAN_EMPIY,
        ERR_EXECPTION,
        ERR_ALGO_CMD_CONFIGURE,
        ERR_CHECK_TESTITEM_RESULT,
        ERR_SFC_CHECK,
        NO_TEST_MES_CHECK,
        TEST_FAIL,
        SENSORID_NOT_FOUND,
        DB_EXECPTION,
        DB_DATA_EMPTY,
    }
}

namespace SystemComm.IPlug
{
    public interface ICustomerProcess
    {
        bool TestItem(int stationId, SocketInfo soc, testplanItem testplanItem, ref long itemId, int tryTimes = 1);
    }
}

namespace Modules
{
    public class SocketInfo
    {
        public int Id { get; set; }
        public long DutId { get; set; }
        public string Sn { get; set; }
        public string Sn2 { get; set; }
        public string SensorId { get; set; }
        public string ErrorString { get; set; } = "";
        public bool IsSfcCheckPass { get; set; }
        public EnumTestingState TestingState { get; set; }
    }

    public enum EnumTestingState { TestFail = 1, TestOk }
}

namespace NEXTAS
{
    public class testplan
    {
        public List<testplanItem> objects { get; set; } = new List<testplanItem>();
    }

    /// <summary>A plan entry: a group, an item or an algo, told apart by property.classType.</summary>
    public class testplanItem
    {
        public uint id { get; set; }
        public string text { get; set; }
        public bool enable { get; set; }
        public bool is_upload_mes { get; set; }
        public itemProperty property { get; set; } = new itemProperty();
        public List<testplanItem> objects { get; set; } = new List<testplanItem>();
    }

    public class itemProperty
    {
        public string name { get; set; }
        public int classType { get; set; }
    }

    public class algorithmData
    {
        public string name { get; set; }
        public int result { get; set; }
    }

    public enum EnumClassType { Algorithm = 1 }

    public enum EnumTestplanType { TESTPLAN_ALGO = 1 }
}

namespace DataBase
{
    public class proItemAlgoResult_Result
    {
        public int result { get; set; }
        public int algoResult { get; set; }
        public string algoName { get; set; }
        public byte[] algoData { get; set; }
        public long testPlanAlgoID { get; set; }
        public long testPlanItemID { get; set; }
    }

    public class proDutInfo_Result
    {
        public string SensorID { get; set; }
    }
}

namespace DBCtrl
{
    /// <summary>The database, in memory and shared by every instance, keyed by DUT id.</summary>
    public class DbNts3
    {
        public static Dictionary<long, List<proItemAlgoResult_Result>> ItemAlgoResults = new Dictionary<long, List<proItemAlgoResult_Result>>();
        public static Dictionary<long, List<proDutInfo_Result>> DutInfos = new Dictionary<long, List<proDutInfo_Result>>();

        public List<proItemAlgoResult_Result> GetAllItemAlgoResultByDutid(long dutId)
        {
            return ItemAlgoResults.TryGetValue(dutId, out var rows) ? rows.ToList() : new List<proItemAlgoResult_Result>();
        }

        public static void AddItemAlgoResult(long dutId, proItemAlgoResult_Result row)
        {
            if (!ItemAlgoResults.TryGetValue(dutId, out var rows))
            {
                ItemAlgoResults[dutId] = rows = new List<proItemAlgoResult_Result>();
            }
            rows.Add(row);
        }

        public List<proDutInfo_Result> GetDutInfo(long dutId)
        {
            return DutInfos.TryGetValue(dutId, out var rows) ? rows.ToList() : new List<proDutInfo_Result>();
        }
    }
}

namespace ResultStatistics
{
    public static class ResultCtrl
    {
        public static bool AddTestAlgo(SocketInfo soc, long itemId, testplanItem algo, int result, string errInfo, int tryTimes, int elapsedMs, byte[] algoData)
        {
            testplanItem item = null;
            TestplanTools.FindIdInWitchGroup(TestplanInfo.CurPlan, algo.id, ref item);
            DbNts3.AddItemAlgoResult(soc.DutId, new proItemAlgoResult_Result { algoName = algo.property.name, testPlanAlgoID = algo.id, testPlanItemID = item?.id ?? 0, result = result, algoData = algoData });
            Logger.AddMsg(EnumLogType.CONSOLE, EnumLogLevel.INFO, EnumSignType.POINT, nameof(AddTestAlgo), "", $"DUT {soc.DutId} {algo.property.name}: result {result} {errInfo} ({elapsedMs} ms)");
            return true;
        }

        public static bool AddTestItem(SocketInfo soc, long itemId, testplanItem item, int result, string errString, int tryTimes, int elapsedMs)
        {
            Logger.AddMsg(EnumLogType.CONSOLE, EnumLogLevel.INFO, EnumSignType.DONE, nameof(AddTestItem), "", $"DUT {soc.DutId} {item.text}: {(result == 0 ? "PASS" : "FAIL")} {result} {errString} ({elapsedMs} ms)");
            return true;
        }

        /// <summary>The item passes when no row of the DUT recorded under it has a nonzero result.</summary>
        public static void CheckResult(SocketInfo soc, long testplanItemId)
        {
            bool failed = new DbNts3().GetAllItemAlgoResultByDutid(soc.DutId).Any(r => r.testPlanItemID == testplanItemId && r.result != 0);
            soc.TestingState = failed ? EnumTestingState.TestFail : EnumTestingState.TestOk;
        }
    }
}

namespace NTS3
{
    public static class TestplanInfo
    {
        private static long lastId;
        public static testplan CurPlan { get; set; }
        public static long TestplanId { get; set; }

        public static long GlobalOnlyId()
        {
            return Interlocked.Increment(ref lastId);
        }
    }

    public static class TestplanTools
    {
        /// <summary>Finds the entry with that id at any depth.</summary>
        public static bool FindItem(List<testplanItem> items, ulong id, ref testplanItem found)
        {
            foreach (var item in items)
            {
                if (item.id == id)
                {
                    found = item;
                    return true;
                }
                if (FindItem(item.objects, id, ref found))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Finds the entry whose objects directly hold the entry with that id.</summary>
        public static bool FindIdInWitchGroup(testplan plan, ulong id, ref testplanItem group)
        {
            return FindHolder(plan.objects, id, ref group);
        }

        private static bool FindHolder(List<testplanItem> items, ulong id, ref testplanItem holder)
        {
            foreach (var item in items)
            {
                if (item.objects.Any(o => o.id == id))
                {
                    holder = item;
                    return true;
                }
                if (FindHolder(item.objects, id, ref holder))
                {
                    return true;
                }
            }
            return false;
        }
    }

    public static class CommonTools
    {
        public static T Bytes2Object<T>(byte[] data)
        {
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));
        }
    }

    public static class MessageCtrl
    {
        public static Dictionary<int, SfcComm> Sfc = new Dictionary<int, SfcComm>();
        public static Dictionary<int, StationComm> Comms = new Dictionary<int, StationComm>();

        public static test_param TranlateParam(SocketInfo soc, testplanItem testplanAlgo, int testplanType)
        {
            return new test_param { name = testplanAlgo.property.name, mac = GlobalConfig.System.mcMac?.ElementAtOrDefault(soc.Id) ?? "" };
        }
    }

    /// <summary>The shop-floor (MES) server's stand-in: checks what it can of a request, keeps it and answers.</summary>
    public class SfcComm
    {
        public List<(string name, Dictionary<string, string> pairs)> Requests = new List<(string name, Dictionary<string, string> pairs)>();

        public bool ExecTestplanItem(test_param param, ref response resp, int timeout)
        {
            string text = Encoding.UTF8.GetString(param.Params);
            var pairs = JsonConvert.DeserializeObject<Dictionary<string, string>>(text);
            resp = new response();
            if (pairs.TryGetValue("barcode", out var barcode) && string.IsNullOrEmpty(barcode))
            {
                resp.Result = 1;
                resp.Message = "barcode is empty";
            }
            else if (string.IsNullOrEmpty(param.mac))
            {
                resp.Result = 1;
                resp.Message = "mac is empty";
            }
            Requests.Add((param.name, pairs));
            Logger.AddMsg(EnumLogType.CONSOLE, EnumLogLevel.INFO, EnumSignType.POINT, "MES", "", $"{param.name} mac={param.mac} {text} => {resp.Result} {resp.Message}");
            return true;
        }
    }

    /// <summary>The station's stand-in: its run's results are the rows already in the database.</summary>
    public class StationComm
    {
        public bool SyncTest(long testplanId, ref string errInfo, int timeout)
        {
            return true;
        }
    }

    public static class MachineComm
    {
        public static Dictionary<int, CameraComm> AAComm = new Dictionary<int, CameraComm>();
    }

    /// <summary>The machine's camera stand-in: what it reports is set by whoever sets up the socket.</summary>
    public class CameraComm
    {
        public CameraInfo CamInfo { get; set; } = new CameraInfo();
    }

    public class CameraInfo
    {
        public bool IsDispensed { get; set; }
        public bool IsDispensePass { get; set; }
    }
}

namespace Log
{
    public enum EnumLogType { CONSOLE }

    public enum EnumLogLevel { INFO }

    public enum EnumSignType { START, DONE, POINT }

    public static class Logger
    {
        public static void AddMsg(EnumLogType type, EnumLogLevel level, EnumSignType sign, string method, string tag, string msg)
        {
            Console.WriteLine($"[{level}] {sign} {method}: {msg}");
        }
    }
}

namespace Common.Config
{
    public class SystemConfig
    {
        public string LotNo { get; set; }
        public string Product { get; set; }
        public string Version { get; set; }
        public string[] mcMac { get; set; }
        public int MessageTimeout { get; set; }
        public bool IsMesUseTestplanItemId { get; set; }
    }

    public static class GlobalConfig
    {
        public static SystemConfig System = new SystemConfig();
    }
}
