/*
 * Reads firmware-update diagnostics from a controller and can push the device back to a default
 * state. Each call gets a controller from the factory delegate and builds a fresh FwUpdate or
 * MultiConfigTool, so calls share no mutable state. ResetDeviceToDefaultState queries the status,
 * maps it to a diagnostics/device state pair and, when a reset is allowed, clears or cancels the
 * update. It then re-queries exactly once: the re-evaluation reports the outcome but never acts
 * again. Query and reset failures are logged and returned as a Bad or BadAuthenticationFailed
 * result with an Unknown device state rather than thrown; GetLogLines and
 * GetFirmwareRelatedDeviceInfos do throw.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using Oblerio.FirmwareUpdate.Series750.Interfaces;

namespace Oblerio.FirmwareUpdate.Series750
{
    public class FirmwareUpdateDiagnosticsService: IFirmwareUpdateDiagnosticsService
    {
        /// <summary>
        /// Invoked on every operation rather than cached; GetFirmwareRelatedDeviceInfos calls it
        /// twice, once for the tool and once for the connection scope.
        /// </summary>
        readonly Func<IController> _getControllerFunc;
        readonly TimeSpan _queryTimeout;
        readonly TimeSpan _getLogTimeout;
        /// <summary>
        /// Fixed at three seconds and handed to every FwUpdate this class creates.
        /// </summary>
        readonly TimeSpan _minPollInterval;

        static readonly ILog Log = LogManager.GetLogger(typeof(FirmwareUpdateDiagnosticsService));

        public FirmwareUpdateDiagnosticsService(Func<IController> getControllerFunc, TimeSpan queryTimeout, TimeSpan queryLogTimeout)
        {
            _getControllerFunc = getControllerFunc;
            _queryTimeout = queryTimeout;
            _getLogTimeout = queryLogTimeout;
            _minPollInterval = TimeSpan.FromSeconds(3);
        }

        /// <summary>
        /// Uses the separate log timeout instead of the query timeout. Any result other than
        /// NoError is thrown as a ConfigToolQueryException carrying the error's numeric value as
        /// text.
        /// </summary>
        public List<string> GetLogLines()
        {
            var fwUpdate = new FwUpdate(_getControllerFunc(), CancellationToken.None, _getLogTimeout, _minPollInterval);

            List<string> logText;
            ConfigToolError error = fwUpdate.Log(0, out logText);

            if (error != ConfigToolError.NoError)
            {
                throw new ConfigToolQueryException("FwUpdate", ((int)error).ToString());
            }

            return logText;
        }

        public FirmwareRelatedDeviceInfo GetFirmwareRelatedDeviceInfos()
        {
            string orderNumber;
            string fwVersion;
            byte hwReleaseIdx;

            var multiConfigTool = new MultiConfigTool(_getControllerFunc(), _queryTimeout);
            // The three reads share one connection scope; their values are copied into locals so
            // they can be used after the scope is disposed.
            using (_getControllerFunc().UseConnection())
            {
                orderNumber = multiConfigTool.ReadOrderNumber();
                fwVersion = multiConfigTool.ReadFirmwareRevision();
                hwReleaseIdx = multiConfigTool.ReadHardwareReleaseIndex();
            }

            var result = new FirmwareRelatedDeviceInfo
                         {
                             OrderNumber = orderNumber,
                             FirmwareVersion = fwVersion,
                             HardwareReleaseIndex = hwReleaseIdx
                         };
            LogDebug($"Firmware update related infos - OrderNo: {result.OrderNumber}, Fw-Version: {result.FirmwareVersion}, HwReleaseIndex: {result.HardwareReleaseIndex}");

            return result;
        }

        /// <summary>
        /// Does not throw for a failed query. An authentication failure maps to
        /// BadAuthenticationFailed and any other exception maps to Bad, both with an Unknown device
        /// state.
        /// </summary>
        public DeviceDiagnosticsInfo GetCurrentDiagnosticsInfo()
        {
            try
            {
                var fwUpdate = new FwUpdate(_getControllerFunc(), CancellationToken.None, _queryTimeout, _minPollInterval);
                var retVal = CreateDeviceStateInfoFromFirmwareUpdateStatus(fwUpdate.QueryStatus());

                LogDebug($"DiagnosticInfo (DiagState/DeviceState) - {retVal.DiagnosticsState}/{retVal.DeviceState}");
                return retVal;
            }

            catch (ControllerCommunicationAuthenticationException ex)
            {
                return CreateDiagnosticsInfoFromException("FwUpdate.QueryStatus()", ex, FirmwareUpdateDiagnosticsState.BadAuthenticationFailed);
            }

            catch (Exception ex)
            {
                return CreateDiagnosticsInfoFromException("FwUpdate.QueryStatus()", ex);
            }
        }

        public bool ResetDeviceToDefaultState(out DeviceDiagnosticsInfo deviceDiagnostics)
        {
            LogDebug("Initiating reset device to default state ...");
            return ResetDeviceToDefaultStateInternal(out deviceDiagnostics);
        }

        /// <summary>
        /// isReEvaluation is true only when HandlePossibleReset calls back here after a Clear or
        /// Cancel.
        /// </summary>
        bool ResetDeviceToDefaultStateInternal(out DeviceDiagnosticsInfo deviceDiagnostics, bool isReEvaluation = false)
        {
            if (isReEvaluation)
            {
                LogDebug("Reset device to default state, re-evaluation ...");
            }

            deviceDiagnostics = GetCurrentDiagnosticsInfo();
            bool result = EvaluateDeviceStateAndAct(ref deviceDiagnostics, isReEvaluation);

            LogDebug($"Reset device to default state, evaluated to {result}{(isReEvaluation ? " (re-evaluated)" : String.Empty)}");
            return result;
        }

        /// <summary>
        /// Good returns true. GoodResetIsPossible or Bad triggers a reset on the first pass but
        /// returns false on re-evaluation, which limits the recursion to one reset attempt. Any
        /// other state returns false with no action. Example: a first query reads Finished and maps
        /// to GoodResetIsPossible, so Clear runs; the re-query then reads Inactive, maps to Good,
        /// and the method returns true.
        /// </summary>
        bool EvaluateDeviceStateAndAct(ref DeviceDiagnosticsInfo deviceDiagnostics, bool isReEvaluation)
        {
            switch (deviceDiagnostics.DiagnosticsState)
            {
                case FirmwareUpdateDiagnosticsState.Good: return true;
                case FirmwareUpdateDiagnosticsState.GoodResetIsPossible:
                case FirmwareUpdateDiagnosticsState.Bad:
                    if (isReEvaluation) return false;
                    return HandlePossibleReset(ref deviceDiagnostics);

                default: return false;
            }
        }

        /// <summary>
        /// Error and Finished are cleared; every other device state is cancelled, including
        /// Prepared and the Unknown state produced by a failed query. diagnosticsInfo is replaced
        /// either by the re-evaluation's result or by an exception result, so the caller always
        /// sees the latest known state.
        /// </summary>
        bool HandlePossibleReset(ref DeviceDiagnosticsInfo diagnosticsInfo)
        {
            var fwUpdate = new FwUpdate(_getControllerFunc(), CancellationToken.None, _queryTimeout, _minPollInterval);

            // Reset, according to the documented workaround
            bool result;
            switch (diagnosticsInfo.DeviceState)
            {
                case FirmwareUpdateDeviceState.Error:
                case FirmwareUpdateDeviceState.Finished:
                    try
                    {
                        fwUpdate.Clear();
                        result = ResetDeviceToDefaultStateInternal(out diagnosticsInfo, true);
                    }
                    catch (Exception ex)
                    {
                        diagnosticsInfo = CreateDiagnosticsInfoFromException("FwUpdate.Clear()", ex);
                        result = false;
                    }

                    break;

                default:
                    try
                    {
                        fwUpdate.Cancel();
                        result = ResetDeviceToDefaultStateInternal(out diagnosticsInfo, true);
                    }
                    catch (Exception ex)
                    {
                        diagnosticsInfo = CreateDiagnosticsInfoFromException("FwUpdate.Cancel()", ex);
                        result = false;
                    }

                    break;
            }

            return result;
        }

        /// <summary>
        /// Defaults to Bad, always uses an Unknown device state, and logs the exception at warn
        /// level before returning.
        /// </summary>
        DeviceDiagnosticsInfo CreateDiagnosticsInfoFromException(string initiatedCall, Exception exception, FirmwareUpdateDiagnosticsState fwUpdateDiagState = FirmwareUpdateDiagnosticsState.Bad)
        {
            var diagnosticsInfo = new DeviceDiagnosticsInfo { DeviceState = FirmwareUpdateDeviceState.Unknown, DiagnosticsState = fwUpdateDiagState };
            LogWarn($"Exception on {initiatedCall}, returning DiagnosticInfo (DiagState/DeviceState) - {diagnosticsInfo.DiagnosticsState}/{diagnosticsInfo.DeviceState} to client.", exception);

            return diagnosticsInfo;
        }

        /// <summary>
        /// The order of checks matters. A null status is Bad. FirmwareUpdateNotSupported in Error
        /// wins over any Status value. Inactive is the only state that maps to Good. Error,
        /// Finished and Prepared keep their device state and allow a reset. Everything else keeps
        /// its device state and maps to Bad.
        /// </summary>
        static DeviceDiagnosticsInfo CreateDeviceStateInfoFromFirmwareUpdateStatus(FwUpdateStatus status)
        {
            if (status == null)
            {
                return new DeviceDiagnosticsInfo { DeviceState = FirmwareUpdateDeviceState.Unknown, DiagnosticsState = FirmwareUpdateDiagnosticsState.Bad };
            }

            if (status.Error == ConfigToolError.FirmwareUpdateNotSupported)
            {
                return new DeviceDiagnosticsInfo { DeviceState = FirmwareUpdateDeviceState.Unknown, DiagnosticsState = FirmwareUpdateDiagnosticsState.NotSupported };
            }

            if (status.Status == FirmwareUpdateDeviceState.NotAvailable)
            {
                return new DeviceDiagnosticsInfo { DeviceState = FirmwareUpdateDeviceState.NotAvailable, DiagnosticsState = FirmwareUpdateDiagnosticsState.NotAvailable };
            }

            if (status.Status == FirmwareUpdateDeviceState.Inactive)
            {
                return new DeviceDiagnosticsInfo { DeviceState = FirmwareUpdateDeviceState.Inactive, DiagnosticsState = FirmwareUpdateDiagnosticsState.Good };
            }

            if (status.Status == FirmwareUpdateDeviceState.Error 
                || status.Status == FirmwareUpdateDeviceState.Finished
                || status.Status == FirmwareUpdateDeviceState.Prepared)
            {
                return new DeviceDiagnosticsInfo { DeviceState = status.Status, DiagnosticsState = FirmwareUpdateDiagnosticsState.GoodResetIsPossible };
            }

            return new DeviceDiagnosticsInfo { DeviceState = status.Status, DiagnosticsState = FirmwareUpdateDiagnosticsState.Bad };
        }

        /// <summary>
        /// Chooses the log4net overload that carries the exception only when one is supplied.
        /// </summary>
        void LogDebug(string logMessage, Exception exception = null)
        {
            if (exception != null)
            {
                Log.Debug(logMessage, exception);
                return;
            }

            Log.Debug(logMessage);
        }

        void LogWarn(string logMessage, Exception exception = null)
        {
            if (exception != null)
            {
                Log.Warn(logMessage, exception);
                return;
            }

            Log.Warn(logMessage);
        }
    }
}
