/*
 * Runs a test plan item's algorithm steps for one socket and reports production-tracking (SFC)
 * check and upload steps through a message channel. TestItem walks the item's child objects, sends
 * each enabled algorithm to TestAlgo, stops at the first failure, and records the item result with
 * its elapsed time. TestAlgo dispatches on the lowercased algorithm name, records one algorithm
 * result per call, and copies any failure text onto the socket. SocketInfo carries state between
 * calls: IsSfcCheckPass, set by a check step, gates the later upload steps, and ErrorString
 * decides which skip code an upload reports. For an upload to be sent, a passing check step has to
 * run earlier on the same socket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.ComponentModel.Composition;
using SystemComm;
using SystemComm.IPlug;
using NEXTAS;
using DataBase;
using DBCtrl;
using Modules;
using ResultStatistics;
using NTS3;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Log;

namespace ALRATRA
{
    using Log = global::Log.Logger;

    /// <summary>
    /// MEF exposes this class as an ICustomerProcess export carrying the metadata pair
    /// Depict=ALRATRA.
    /// </summary>
    [Export(typeof(ICustomerProcess))]
    [ExportMetadata("Depict", "ALRATRA")]
    public class NTS_CustomerProcess : ICustomerProcess
    {
        /// <summary>
        /// Database access shared by every call on this instance; used to load DUT rows and stored
        /// algorithm results before uploads.
        /// </summary>
        private DBCtrl.DbNts3 db = new DbNts3();
        /// <summary>
        /// Helper that builds and sends the SFC requests; it holds no fields, so one instance
        /// serves every socket.
        /// </summary>
        private SFC Sfc = new SFC();

        /// <summary>
        /// Returns true only if every enabled algorithm child passes. Disabled algorithm children
        /// are skipped and leave the result unchanged, and any non-algorithm child fails the whole
        /// item. Example: children [enabled pass, disabled, enabled fail, enabled]: the third
        /// fails, the loop breaks, and the fourth never runs.
        /// </summary>
        public bool TestItem(int stationId, SocketInfo soc, NEXTAS.testplanItem testplanItem, ref long itemId, int tryTimes = 1)
        {
            bool result = true;
            int testResult = 0;
            string errString = "";

            // The id is assigned before the null check, so the caller always gets one back. It is
            // also passed to TestAlgo as the parent id of each algorithm record.
            itemId = TestplanInfo.GlobalOnlyId();
            if (testplanItem != null)
            {
                // The timer spans the whole loop, exceptions included; its elapsed milliseconds
                // are stored with the item record.
                Stopwatch timer = new Stopwatch(); timer.Start();
                try
                {
                    if (testplanItem.objects != null && testplanItem.objects.Count > 0)
                    {
                        for (int i = 0; i < testplanItem.objects.Count; i++)
                        {
                            if (testplanItem.objects[i].property.classType == (int)EnumClassType.Algorithm)
                            {
                                if (testplanItem.objects[i].enable)
                                {
                                    // Because of &=, the result stays false once any algorithm
                                    // fails. testResult is overwritten by each algorithm, so after
                                    // a failure it holds the failing algorithm's code, and the
                                    // text comes from the ErrorString that TestAlgo set on the
                                    // socket.
                                    result &= TestAlgo(stationId, soc, testplanItem.objects[i], testplanItem.id, itemId, out testResult, 1);
                                    if (!result)
                                    {
                                        errString = soc.ErrorString;
                                    }
                                }
                            }
                            else
                            {
                                // A child that is not an algorithm fails the item whether or not
                                // it is enabled.
                                result = false;
                                testResult = (int)EnumErrorCode.ERR_TESTPLANTYPE;  //1.1 测试计划配置错误
                                errString = EnumErrorCode.ERR_TESTPLANTYPE.ToString();
                            }
                            // Breaking here means algorithms after a failure are neither run nor
                            // recorded.
                            if (!result)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        // A null or empty child list counts as a failure rather than as an empty
                        // pass.
                        result = false;
                        testResult = (int)EnumErrorCode.ERR_TESTPLANITEM_EMPTY; //1.2 测试计划项为空
                        errString = EnumErrorCode.ERR_TESTPLANITEM_EMPTY.ToString();
                    }
                }
                catch (Exception ex)
                {
                    result = false;
                    testResult = (int)EnumErrorCode.ERR_EXECPTION;
                    errString = ex.Message;
                }
                finally
                {
                    timer.Stop();
                }

                // The item record is written only on this non-null branch, with the last code and
                // text. Whether recording succeeds does not change the returned result.
                if (!ResultCtrl.AddTestItem(soc, itemId, testplanItem, testResult, errString, tryTimes, (int)timer.ElapsedMilliseconds))
                {
                }
            }
            else
            {
                // A null plan item returns false without writing any item record.
                result = false;
                testResult = (int)EnumErrorCode.ERR_TESTPLAN_EMPIY;//1.3 测试计划项为空
                errString = EnumErrorCode.ERR_TESTPLAN_EMPIY.ToString();
            }

            return result;
        }

        /// <summary>
        /// Returns true on success, and the out result holds the numeric code, where 0 is a pass.
        /// The AlgoCmd constants are all lowercase and the name is lowercased first, so a
        /// mixed-case name in the plan still matches. Every call ends with exactly one AddTestAlgo
        /// record, whether it passes, fails or throws.
        /// </summary>
        public bool TestAlgo(int stationId, SocketInfo soc, NEXTAS.testplanItem testplanAlgo, long testplanItemId, long itemId, out int result, int tryTimes = 1)
        {
            bool retVal = true;
            result = 0;
            string errInfo = "";
            test_param Param = MessageCtrl.TranlateParam(soc, testplanAlgo, (int)EnumTestplanType.TESTPLAN_ALGO);
            byte[] retValue = null;
            Stopwatch timer = new Stopwatch(); timer.Start();
            try
            {
                // A null name throws here; the catch then reports ERR_EXECPTION.
                switch (testplanAlgo.property.name.ToLower())
                {
                    case AlgoCmd.SFC_CHECK_MAC:
                        // Passing needs both a successful send and a response code of 0. The
                        // combined outcome is stored on the socket for later upload steps.
                        retVal &= Sfc.SFC_CHECK_MAC(stationId, soc, testplanAlgo, out result, out errInfo);
                        {
                            retVal &= result == 0;
                            soc.IsSfcCheckPass = retVal;
                        }
                        break;
                    case AlgoCmd.SFC_CHECK:
                        retVal &= Sfc.SFC_CHECK(stationId, soc, testplanAlgo, testplanItemId, itemId, out result, out errInfo);
                        retVal &= result == 0;
                        // The plain check also overwrites the flag, so whichever check step ran
                        // last decides whether the uploads go ahead.
                        soc.IsSfcCheckPass = retVal;
                        break;
                    case AlgoCmd.SFC_OF_UPLOAD:
                        // The upload is sent only when an earlier check step on this socket
                        // passed.
                        if (soc.IsSfcCheckPass)
                        {
                            Log.AddMsg(EnumLogType.CONSOLE, EnumLogLevel.INFO, EnumSignType.START, System.Reflection.MethodBase.GetCurrentMethod().Name, "", $"{AlgoCmd.SFC_OF_UPLOAD} 开始。【是否SfcCheck测试pass】={soc.IsSfcCheckPass}");
                            Stopwatch StopUpload = new Stopwatch(); StopUpload.Start();
                            // The stored results are loaded here and passed in, so SFC_OF_UPLOAD
                            // does not query the database a second time.
                            var dbItemAlgoResults = db.GetAllItemAlgoResultByDutid(soc.DutId);
                            retVal &= Sfc.SFC_OF_UPLOAD(stationId, soc, testplanAlgo, testplanItemId, itemId, out result, out errInfo, dbItemAlgoResults);
                            retVal &= result == 0;
                            StopUpload.Stop();
                            Log.AddMsg(EnumLogType.CONSOLE, EnumLogLevel.INFO, EnumSignType.DONE, System.Reflection.MethodBase.GetCurrentMethod().Name, "", $"{AlgoCmd.SFC_OF_UPLOAD} 结束。NTS stationId：{stationId}， result：{result.ToString()}，errString：{errInfo}");
                        }
                        else
                        {
                            retVal = false;
                            // An empty ErrorString means no earlier algorithm in this method
                            // recorded a failure on the socket, so the missing pass is reported as
                            // NO_TEST_MES_CHECK. Otherwise the upload is reported as skipped with
                            // TEST_FAIL.
                            if (soc.ErrorString == "")
                            {
                                result = (int)EnumErrorCode.NO_TEST_MES_CHECK;
                                errInfo = "MES_CHECK测试未勾选";
                                Log.AddMsg(EnumLogType.CONSOLE, EnumLogLevel.INFO, EnumSignType.DONE, System.Reflection.MethodBase.GetCurrentMethod().Name, "", $"{AlgoCmd.SFC_OF_UPLOAD} 结束。NTS stationId：{stationId}， result：{result.ToString()}，errString：{errInfo}");
                            }
                            else
                            {
                                result = (int)EnumErrorCode.TEST_FAIL;
                                errInfo = "测试失败被跳过";
                                Log.AddMsg(EnumLogType.CONSOLE, EnumLogLevel.INFO, EnumSignType.DONE, System.Reflection.MethodBase.GetCurrentMethod().Name, "", $"{AlgoCmd.SFC_OF_UPLOAD} 结束。NTS stationId：{stationId}， result：{result.ToString()}，errString：{errInfo}");
                            }
                        }
                        break;
                    case AlgoCmd.SFC_UPLOAD2:
                        if (soc.IsSfcCheckPass)
                        {
                            // Beyond the check pass, this upload also needs the machine entry for
                            // this socket to report the part as both dispensed and
                            // dispense-passed.
                            if (MachineComm.AAComm[soc.Id].CamInfo.IsDispensed && MachineComm.AAComm[soc.Id].CamInfo.IsDispensePass)
                            {
                                Stopwatch StopUpload = new Stopwatch(); StopUpload.Start();
                                var dbItemAlgoResults = db.GetAllItemAlgoResultByDutid(soc.DutId);
                                retVal &= Sfc.SFC_UPLOAD2(stationId, soc, testplanAlgo, testplanItemId, itemId, out result, out errInfo, dbItemAlgoResults);
                                retVal &= result == 0;
                                StopUpload.Stop();
                            }
                            else
                            {
                                retVal = false;
                                result = (int)EnumErrorCode.NO_TEST_MES_CHECK;
                                errInfo = "成品没有组装好不上传数据";
                            }
                        }
                        else
                        {
                            retVal = false;
                            if (soc.ErrorString == "")
                            {
                                result = (int)EnumErrorCode.NO_TEST_MES_CHECK;
                                errInfo = "MES_CHECK测试未勾选";
                            }
                            else
                            {
                                result = (int)EnumErrorCode.TEST_FAIL;
                                errInfo = "测试失败被跳过";
                            }
                        }
                        break;
                    case AlgoCmd.Wait_Result:
                        {
                            // Waits on this socket's channel for the current plan, bounded by the
                            // configured message timeout. CheckResult then updates
                            // soc.TestingState, so a pass needs both a successful wait and TestOk.
                            retVal &= MessageCtrl.Comms[soc.Id].SyncTest(TestplanInfo.TestplanId, ref errInfo, Common.Config.GlobalConfig.System.MessageTimeout);
                            ResultCtrl.CheckResult(soc, testplanItemId);
                            retVal &= soc.TestingState == EnumTestingState.TestOk;
                            if (!retVal)
                            {
                                // The failure code is set only when the step fails; a pass keeps
                                // result at 0.
                                result = (int)EnumErrorCode.ERR_CHECK_TESTITEM_RESULT;
                                errInfo = "查询到测试失败的项目";
                            }
                        }
                        break;
                    case AlgoCmd.load_sensorid:
                        {
                            // The first DUT row's SensorID is copied onto the socket and later
                            // sent as the "sensorid" field by the SFC requests. A null list
                            // reports DB_EXECPTION, while an empty list or a null SensorID reports
                            // SENSORID_NOT_FOUND.
                            var dutInfos = db.GetDutInfo(soc.DutId);
                            if (dutInfos != null)
                            {
                                if (dutInfos != null && dutInfos.Count > 0 && dutInfos[0].SensorID != null)
                                {
                                    soc.SensorId = dutInfos[0].SensorID;
                                }
                                else
                                {
                                    retVal = false;
                                    result = (int)EnumErrorCode.SENSORID_NOT_FOUND;
                                    errInfo = "加载SensorId失败";
                                }
                            }
                            else
                            {
                                retVal = false;
                                result = (int)EnumErrorCode.DB_EXECPTION;
                                errInfo = "查找数据库失败";
                            }
                        }
                        break;
                    // These two names pass with result 0 and do nothing here, but they still get
                    // an algorithm record.
                    case AlgoCmd.TCP_CMD:
                        break;
                    case AlgoCmd.TrulyAA:
                        break;
                    // Any name not listed above, including AlgoCmd names missing from this switch,
                    // fails with ERR_ALGO_CMD_CONFIGURE.
                    default:
                        retVal = false;
                        result = (int)EnumErrorCode.ERR_ALGO_CMD_CONFIGURE;
                        errInfo = EnumErrorCode.ERR_ALGO_CMD_CONFIGURE.ToString();
                        break;
                }
            }
            catch (Exception ex)
            {
                retVal = false;
                result = (int)EnumErrorCode.ERR_EXECPTION;
                errInfo = ex.Message;
            }
            finally
            {
                timer.Stop();
            }
            // Error text is written to the socket only on failure, and a later passing step does
            // not clear it. TestItem and the upload skip logic both read this value.
            if (!retVal)
            {
                soc.ErrorString = errInfo;
            }
            // The record is written for every algorithm, with its code, text, try count and
            // elapsed milliseconds.
            if (!ResultCtrl.AddTestAlgo(soc, itemId, testplanAlgo, result, errInfo, tryTimes, (int)timer.ElapsedMilliseconds, retValue))
            {
            }
            return retVal;
        }

        /// <summary>
        /// Loads the DUT's stored rows and takes the first row whose algoName equals the check
        /// command name. It is true only when both result and algoResult of that row are
        /// non-negative; no rows or no match gives false.
        /// </summary>
        private bool Is_SFC_CHECK_PASS(SocketInfo soc)
        {
            bool retVal = false;
            var dbItemAlgoResults = db.GetAllItemAlgoResultByDutid(soc.DutId);
            if (dbItemAlgoResults != null && dbItemAlgoResults.Count > 0)
            {
                var _result = dbItemAlgoResults.Find(x => x.algoName == AlgoCmd.SFC_CHECK);
                if (_result != null)
                {
                    retVal = (_result.result >= 0 && _result.algoResult >= 0);
                }
            }
            return retVal;
        }
    }

    /// <summary>
    /// Each request method builds a string dictionary, serializes it to JSON, and puts the bytes in
    /// test_param.Params. It then sends them over MessageCtrl.Sfc for the socket with the
    /// configured timeout and copies the response Result and Message to its out parameters.
    /// Exceptions become a false return with an error code.
    /// </summary>
    public class SFC
    {
        /// <summary>
        /// The request body is an empty dictionary, which serializes to "{}".
        /// </summary>
        public bool SFC_CHECK_MAC(int stationId, SocketInfo soc, NEXTAS.testplanItem testplanAlgo, out int result, out string errString)
        {
            bool retVal = true;
            result = 0;
            try
            {
                response resp = null;
                test_param Param = MessageCtrl.TranlateParam(soc, testplanAlgo, (int)EnumTestplanType.TESTPLAN_ALGO);
                Dictionary<string, string> param = new Dictionary<string, string>();
                string strParams = JsonConvert.SerializeObject(param);
                // Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on
                // .NET Core, so non-ASCII text may encode differently from SFC_UPLOAD2.
                Param.Params = Encoding.Default.GetBytes(strParams);
                retVal &= MessageCtrl.Sfc[soc.Id].ExecTestplanItem(Param, ref resp, Common.Config.GlobalConfig.System.MessageTimeout);
                result = resp.Result;
                errString = resp.Message;
            }
            catch (Exception ex)
            {
                retVal = false;
                result = (int)EnumErrorCode.ERR_EXECPTION;
                errString = ex.Message;
            }
            return retVal;
        }

        /// <summary>
        /// Sends the lot, both barcodes, product, sensor id, version and machine MAC for this
        /// socket, with a fixed "PASS" result. Unlike the other methods, its catch reports
        /// ERR_SFC_CHECK.
        /// </summary>
        public bool SFC_CHECK(int stationId, SocketInfo soc, NEXTAS.testplanItem testplanAlgo, long testplanItemId, long itemId, out int result, out string errString)
        {
            bool retVal = true;
            result = 0;
            try
            {
                response resp = null;
                test_param Param = MessageCtrl.TranlateParam(soc, testplanAlgo, (int)EnumTestplanType.TESTPLAN_ALGO);
                Dictionary<string, string> param = new Dictionary<string, string>();
                param.Add("LotNo", Common.Config.GlobalConfig.System.LotNo);
                param.Add("barcode", soc.Sn);
                param.Add("barcode2", soc.Sn2);
                param.Add("ModulName", Common.Config.GlobalConfig.System.Product);
                param.Add("sensorid", soc.SensorId);
                param.Add("version", Common.Config.GlobalConfig.System.Version);
                // The MAC list is indexed by socket id; an index out of range throws and is
                // reported through the catch.
                param.Add("mac", Common.Config.GlobalConfig.System.mcMac[soc.Id]);
                param.Add("result", "PASS");
                string strParams = JsonConvert.SerializeObject(param);
                Param.Params = Encoding.Default.GetBytes(strParams);
                retVal &= MessageCtrl.Sfc[soc.Id].ExecTestplanItem(Param, ref resp, Common.Config.GlobalConfig.System.MessageTimeout);
                result = resp.Result;
                errString = resp.Message;
            }
            catch (Exception ex)
            {
                retVal = false;
                result = (int)EnumErrorCode.ERR_SFC_CHECK;
                errString = ex.Message;
            }
            return retVal;
        }

        /// <summary>
        /// Builds one upload from the stored results for the DUT. Its data field carries only the
        /// algorithm data that GetSfcDatas selects, and its result field is derived from the stored
        /// rows.
        /// </summary>
        public bool SFC_OF_UPLOAD(int stationId, SocketInfo soc, NEXTAS.testplanItem testplanAlgo, long testplanItemId, long itemId, out int result, out string errString, List<proItemAlgoResult_Result> dbItemAlgoResults = null, int tryTimes = 1)
        {
            bool retVal = true;
            result = 0;
            string errInfo = "";
            try
            {
                response resp = null;
                test_param param = MessageCtrl.TranlateParam(soc, testplanAlgo, (int)EnumTestplanType.TESTPLAN_ALGO);
                Dictionary<string, string> senddata = new Dictionary<string, string>();
                senddata.Add("LotNo", Common.Config.GlobalConfig.System.LotNo);
                senddata.Add("barcode", soc.Sn);
                senddata.Add("barcode2", soc.Sn2);
                senddata.Add("ModulName", Common.Config.GlobalConfig.System.Product);
                senddata.Add("sensorid", soc.SensorId);
                senddata.Add("version", Common.Config.GlobalConfig.System.Version);
                senddata.Add("mac", Common.Config.GlobalConfig.System.mcMac[soc.Id]);
                // bool.ToString gives "True" or "False", which is uppercased to "TRUE" or "FALSE".
                bool IsGlued = MachineComm.AAComm[soc.Id].CamInfo.IsDispensed;
                senddata.Add("IsGlued", IsGlued.ToString().ToUpper());
                var db = new DbNts3();

                #region 上传数据
                // A list supplied by the caller is used as it is; only a null list triggers a
                // database read.
                if (dbItemAlgoResults == null)
                {
                    dbItemAlgoResults = db.GetAllItemAlgoResultByDutid(soc.DutId);
                }
                List<NEXTAS.algorithmData> testResult = new List<NEXTAS.algorithmData>();
                GetSfcDatas(TestplanInfo.CurPlan, dbItemAlgoResults, testResult);
                string strData = "";
                // There are three outcomes. No stored rows, or rows from which nothing was
                // selected, both send an empty data string with DB_DATA_EMPTY; otherwise the
                // selected data is sent as JSON.
                if (dbItemAlgoResults.Count > 0)
                {
                    if (testResult.Count > 0)
                    {
                        strData = JsonConvert.SerializeObject(testResult);
                        senddata.Add("data", strData);
                        // FindIndex returns the first entry whose result is TEST_FAIL; the
                        // reported error_string is taken from that entry.
                        var i = dbItemAlgoResults.FindIndex(p => p.result == (int)EnumErrorCode.TEST_FAIL);
                        // With no TEST_FAIL row, the verdict comes from the last row. Example:
                        // results [0, 0, 5] give error_string "5" and FAIL, while [0, 0, 0] give
                        // "0" and PASS. With a TEST_FAIL row anywhere, the result is FAIL.
                        if (i == -1)
                        {
                            var _value = dbItemAlgoResults.Last().result.ToString();
                            senddata.Add("error_string", _value);
                            senddata.Add("result", _value == "0" ? "PASS" : "FAIL");
                            Log.AddMsg(EnumLogType.CONSOLE, EnumLogLevel.INFO, EnumSignType.POINT, System.Reflection.MethodBase.GetCurrentMethod().Name, "", soc.DutId.ToString() + ":" + _value);
                        }
                        else
                        {
                            var _value = dbItemAlgoResults[i].result.ToString();
                            senddata.Add("error_string", _value);
                            senddata.Add("result", "FAIL");
                            Log.AddMsg(EnumLogType.CONSOLE, EnumLogLevel.INFO, EnumSignType.POINT, System.Reflection.MethodBase.GetCurrentMethod().Name, "", soc.DutId.ToString() + ":" + _value);
                        }
                    }
                    else
                    {
                        errString = errInfo = "获取数据库算法数据为空";
                        senddata.Add("data", strData);
                        // Enum ToString yields the member name, not "0", so this branch always
                        // sends "FAIL".
                        var _value = EnumErrorCode.DB_DATA_EMPTY.ToString();
                        senddata.Add("error_string", _value);
                        senddata.Add("result", _value == "0" ? "PASS" : "FAIL");
                        Log.AddMsg(EnumLogType.CONSOLE, EnumLogLevel.INFO, EnumSignType.POINT, System.Reflection.MethodBase.GetCurrentMethod().Name, "", soc.DutId.ToString() + errInfo);
                    }
                }
                else
                {
                    errString = errInfo = "获取数据库测试项数据为空";
                    senddata.Add("data", strData);
                    var _value = EnumErrorCode.DB_DATA_EMPTY.ToString();
                    senddata.Add("error_string", _value);
                    senddata.Add("result", _value == "0" ? "PASS" : "FAIL");
                    Log.AddMsg(EnumLogType.CONSOLE, EnumLogLevel.INFO, EnumSignType.POINT, System.Reflection.MethodBase.GetCurrentMethod().Name, "", soc.DutId.ToString() + errInfo);
                }

                // The data value is already a JSON string, so it ends up nested as an escaped
                // string inside the outer JSON object.
                string strParams = JsonConvert.SerializeObject(senddata);
                param.Params = Encoding.Default.GetBytes(strParams);
                retVal &= MessageCtrl.Sfc[soc.Id].ExecTestplanItem(param, ref resp, Common.Config.GlobalConfig.System.MessageTimeout);
                // The response overwrites result and errString, so the empty-data text set above
                // survives only in the log line.
                result = resp.Result;
                errString = resp.Message;
                Log.AddMsg(EnumLogType.CONSOLE, EnumLogLevel.INFO, EnumSignType.POINT, System.Reflection.MethodBase.GetCurrentMethod().Name, "", $"ExecTestplanItem上传数据到NTS结束。NTS Response【 stationId：{stationId}， result：{result.ToString()}，errString：{errString}】");
                #endregion
            }
            catch (Exception ex)
            {
                retVal = false;
                result = (int)EnumErrorCode.ERR_EXECPTION;
                errString = ex.Message;
            }
            return retVal;
        }

        /// <summary>
        /// Sends fewer identity fields than SFC_OF_UPLOAD. The data field holds every stored row
        /// serialized as it is, not the filtered algorithm data, and the verdict comes from the
        /// last row's result alone.
        /// </summary>
        public bool SFC_UPLOAD2(int stationId, SocketInfo soc, NEXTAS.testplanItem testplanAlgo, long testplanItemId, long itemId, out int result, out string errString, List<proItemAlgoResult_Result> dbItemAlgoResults = null, int tryTimes = 1)
        {
            bool retVal = true;
            result = 0;
            try
            {
                response resp = null;
                test_param Param = MessageCtrl.TranlateParam(soc, testplanAlgo, (int)EnumTestplanType.TESTPLAN_ALGO);
                Dictionary<string, string> sendData = new Dictionary<string, string>();
                sendData.Add("LotNo", Common.Config.GlobalConfig.System.LotNo);
                sendData.Add("barcode", soc.Sn);
                sendData.Add("barcode2", soc.Sn2);
                sendData.Add("ModulName", Common.Config.GlobalConfig.System.Product);
                sendData.Add("sensorid", soc.SensorId);

                #region 上传数据
                var db = new DbNts3();
                if (dbItemAlgoResults == null)
                {
                    dbItemAlgoResults = db.GetAllItemAlgoResultByDutid(soc.DutId);
                }
                string strData = "";
                // With no stored rows, the data, error_string and result keys are left out of the
                // request entirely.
                if (dbItemAlgoResults.Count > 0)
                {
                    strData = JsonConvert.SerializeObject(dbItemAlgoResults);
                    sendData.Add("data", strData);
                    var _value = dbItemAlgoResults.Last().result.ToString();
                    sendData.Add("error_string", _value);
                    sendData.Add("result", _value == "0" ? "PASS" : "FAIL");
                }
                string strParams = JsonConvert.SerializeObject(sendData);
                // UTF-8 is used here, where the other requests use Encoding.Default.
                Param.Params = Encoding.UTF8.GetBytes(strParams);
                retVal &= MessageCtrl.Sfc[soc.Id].ExecTestplanItem(Param, ref resp, Common.Config.GlobalConfig.System.MessageTimeout);
                result = resp.Result;
                errString = resp.Message;
                #endregion
            }
            catch (Exception ex)
            {
                retVal = false;
                result = (int)EnumErrorCode.ERR_EXECPTION;
                errString = ex.Message;
            }
            return retVal;
        }

        /// <summary>
        /// Appends to the list passed in and skips rows with empty algoData or whose plan item is
        /// not flagged for upload. Items are looked up in TestplanInfo.CurPlan. Passing rows
        /// (result 0) are always kept, and failing rows outside any group are dropped.
        /// </summary>
        public static void GetSfcDatas(NEXTAS.testplan testplan, List<proItemAlgoResult_Result> dbItemAlgoResults, List<NEXTAS.algorithmData> lstAlgorithmDatas)
        {
            if (lstAlgorithmDatas == null)
            {
                lstAlgorithmDatas = new List<NEXTAS.algorithmData>();
            }
            foreach (var row in dbItemAlgoResults)
            {
                if (row.algoData != null && row.algoData.Length != 0)
                {
                    UInt64 algoId = (UInt64)row.testPlanAlgoID;
                    UInt64 itemId = (UInt64)row.testPlanItemID;
                    NEXTAS.testplanItem ta = null;
                    // Finds the plan item by the row's algorithm id; its upload flag and text
                    // drive the filtering and naming below.
                    TestplanTools.FindItem(TestplanInfo.CurPlan.objects, algoId, ref ta);
                    if (ta.is_upload_mes)
                    {
                        if (row.result == 0)
                        {
                            var algoResult = CommonTools.Bytes2Object<NEXTAS.algorithmData>(row.algoData);
                            // When the setting is on, the uploaded name is replaced by the plan
                            // item's text.
                            if (Common.Config.GlobalConfig.System.IsMesUseTestplanItemId)
                            {
                                algoResult.name = ta.text;
                            }
                            algoResult.result = row.result;
                            lstAlgorithmDatas.Add(algoResult);
                        }
                        else
                        {
                            NEXTAS.testplanItem group = null;
                            // Locates the group that contains the row's test item id.
                            TestplanTools.FindIdInWitchGroup(TestplanInfo.CurPlan, itemId, ref group);
                            if (group != null)
                            {
                                // In a "one_pass_is_pass" group, a failing row is kept only if it
                                // belongs to the group's last item. Example: the group holds items
                                // [A, B, C] and A and C fail, so only C's row is uploaded. In any
                                // other group, every failing row is kept.
                                if (group.property.name == "one_pass_is_pass")
                                {
                                    var _testItem = group.objects.Last();
                                    if (_testItem.id == itemId)
                                    {
                                        var algoResult = CommonTools.Bytes2Object<NEXTAS.algorithmData>(row.algoData);
                                        if (Common.Config.GlobalConfig.System.IsMesUseTestplanItemId)
                                        {
                                            algoResult.name = ta.text;
                                        }
                                        algoResult.result = row.result;
                                        lstAlgorithmDatas.Add(algoResult);
                                    }
                                }
                                else
                                {
                                    var algoResult = CommonTools.Bytes2Object<NEXTAS.algorithmData>(row.algoData);
                                    if (Common.Config.GlobalConfig.System.IsMesUseTestplanItemId)
                                    {
                                        algoResult.name = ta.text;
                                    }
                                    algoResult.result = row.result;
                                    lstAlgorithmDatas.Add(algoResult);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Algorithm names matched by TestAlgo after lowercasing, so the values must stay lowercase to
    /// match. SFC_CheckResult and SFC_UPLOAD are not handled in TestAlgo's switch, so a plan using
    /// them fails there with ERR_ALGO_CMD_CONFIGURE.
    /// </summary>
    public class AlgoCmd
    {
        public const string Wait_Result = "wait_result";
        public const string SFC_CheckResult = "sfc_check_result";
        public const string SFC_CHECK_MAC = "sfc_check_mac";

        /// <summary>
        /// The same value is what Is_SFC_CHECK_PASS searches for in the stored rows' algoName.
        /// </summary>
        public const string SFC_CHECK = "sfc_check_id";
        public const string SFC_OF_UPLOAD = "sfc_of_upload_data";
        public const string SFC_UPLOAD = "sfc_upload_data";
        public const string load_sensorid = "load_sensorid";
        public const string TCP_CMD = "tcp_cmd";
        public const string TrulyAA = "trulyaa";
        public const string SFC_UPLOAD2 = "sfc_upload_data2";
    }

}
