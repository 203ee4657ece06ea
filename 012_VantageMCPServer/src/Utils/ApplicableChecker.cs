/*
 * Decides whether a tool's "applicable" condition holds. Check accepts one condition object or an
 * array; for an array, every entry must pass and evaluation stops at the first failure. Each
 * condition is routed by its type to a hypothesis lookup over RPC, a raw RPC contract call, or
 * running an executable that must pass code validation. The first two compare the fetched text
 * against an expected value with match, and failures in any step are logged and count as not
 * applicable.
 */
using System;
using System.Text.Json;
using System.Text.RegularExpressions;
using VantageMCPServer.Utils;
using RpcClient = GarneVel.RpcClient;
using rpcLogger = Evritra.VantageService.Utilities.LogUtil.Logger;
using Evritra.VantageService.Utilities.ProcessUtil;
using System.Diagnostics;
using GarneVel.Utilities.CVHelper.Validation;
using Evritra.CertificateValidation;
using Evritra.VantageService.Utilities.Jsonlogic;




namespace VantageMCPServer.Utils
{
    public class ApplicableChecker
    {
        /// <summary>
        /// equal compares case-insensitively with invariant culture, not is its negation, and regex
        /// looks for the case-sensitive pattern anywhere in input. An unknown rule, a null pattern
        /// or an invalid pattern gives false. Under not, a null input and a null expect count as
        /// equal, so the result is false.
        /// </summary>
        public static bool match(string rule, string input, string expect)
        {
            Func<string, string, bool> str_equal = (a, b) => string.Equals(input, expect, StringComparison.InvariantCultureIgnoreCase);

            if (rule == "equal")
            {
                return str_equal(input, expect);
            }
            else if (rule == "regex")
            {
                if (expect == null) return false;

                try
                {
                    // A null input is matched as the empty string, so a pattern like ^$ succeeds
                    // when the value is missing.
                    return Regex.IsMatch(input ?? string.Empty, expect);
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }

            else if (rule == "not")
            {
                return !str_equal(input, expect);
            }
            return false;
        }

        private static bool CheckHypothesis(JsonElement hypoConfig)
        {
            try
            {
                // Missing properties throw, and GetString throws on non-string values; both end in
                // the catch as false.
                var key = hypoConfig.GetProperty("key").GetString();
                var rule = hypoConfig.GetProperty("matchRule").GetString();
                var expect = hypoConfig.GetProperty("expect").GetString();

                // Returns null on failure, so equal then passes only if expect is also null.
                var value = Hypothesis.GetHypothesisValue(key);

                return match(rule, value, expect);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception while CheckHypothesis. ErrMsg: " + ex.Message);

                return false;
            }
        }

        private static bool CheckContract(JsonElement contractConfig)
        {
            try
            {
                string contract;
                string expect;
                string valueText;

                // contract may be string or object.
                contract = contractConfig.GetProperty("contract").ToString();

                string rule = contractConfig.GetProperty("matchRule").GetString();
                expect = contractConfig.GetProperty("expect").GetString();

                var client = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");

                var resultJson = client.MakeRequest(contract);
                var resultElem = JsonElement.Parse(resultJson);

                // The reply must be JSON with a payload property; a non-string payload is compared
                // as its raw JSON.
                valueText = resultElem.GetProperty("payload").ToString();

                return match(rule, valueText, expect);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception while CheckContract. ErrMsg: " + ex.Message);

                return false;
            }
        }

        private static bool CheckExeCommand(JsonElement exeConfig)
        {
            try
            {
                var commandPath = exeConfig.GetProperty("command").GetString();
                var args = string.Empty;
                if (exeConfig.TryGetProperty("args", out var argsEle))
                {
                    args = argsEle.GetString();
                }
                bool isTrustedExe = false;
                if (CvHelper.ShouldBypassCv())
                {
                    isTrustedExe = true;
                }
                else
                {
                    // Without developer mode, the executable must pass FileValidator before it is
                    // started.
                    isTrustedExe = FileValidator.GetTrustStatus(commandPath) == TrustStatus.TRUSTED;
                    
                }

                if (isTrustedExe)
                {
                    var commandProc = Process.Start(commandPath, args);
                    // Waits up to five seconds; if the process is still running, reading ExitCode
                    // throws and the catch returns false. Only exit code 0 counts as applicable.
                    commandProc.WaitForExit(5000);
                    
                    return commandProc.ExitCode == 0;
                }
            }
            catch(Exception ex)
            {
                Logger.Error("Exception while CheckExeCommand. ErrMsg: " + ex.Message);
            }

            return false;
        }

        private static bool CheckApplicableConfig(JsonElement applicableConfig)
        {
            // A missing, unknown or differently cased type falls through to false; a non-string
            // type throws here, which Check catches.
            string type = "";
            if (applicableConfig.TryGetProperty("type", out var tEle))
            {
                type = tEle.GetString();
            }

            if (type == "hypothesis")
            {
                return CheckHypothesis(applicableConfig);
            }

            if (type == "contract")
            {
                return CheckContract(applicableConfig);
            }

            if (type == "command")
            {
                return CheckExeCommand(applicableConfig);
            }

            return false;
        }

        public static bool Check(JsonElement applicable)
        {
            // Starts true, so an empty array, or a value that is neither array nor object such as
            // a JSON string, counts as applicable.
            bool dump = true;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                Logger.Log("Start Check Applicable");

                if (applicable.IsArray())
                {
                    foreach (var config in applicable.EnumerateArray())
                    {
                        // Conditions giving true, false, true stop after the second one, leaving
                        // false.
                        dump &= CheckApplicableConfig(config);
                        if (!dump) break;
                    }
                }
                else if(applicable.IsObject())
                {
                    dump = CheckApplicableConfig(applicable);
                }
            }
            catch (Exception ex)
            {
                dump = false;

                Logger.Error($"Exception while Check Applicable. ErrMsg: {ex.Message},result will be {dump}");
            }
            finally
            {
                Logger.Log($"End Check Applicable, " +
                    $"result is {dump}," +
                    $"{stopwatch.ElapsedMilliseconds}ms");
            }

            return dump;
        }
    }
}
