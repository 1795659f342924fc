/*
 * Helpers between SDK contracts and the agent: they build an invalid-data fault whose detail and
 * reason carry the same message, and they turn a schedule time contract into a TaskTime.
 */
using System;
using System.ServiceModel;
using DorbeVex.Client.Library.Core.TaskSheduler;
using SOS.SDK.Contracts.DataContracts.Jobs.Backup.Scheduling;
using SOS.SDK.Contracts.Faults;

namespace DorbeVex.Client.Library.Tools.SDK
{
    public static class FaultTools
    {
        /// <summary>
        /// The fault of a request whose data does not fit together.
        /// </summary>
        public static FaultException<InvalidContractData> InvalidContractData(string message)
        {
            return new FaultException<InvalidContractData>(new InvalidContractData { Message = message }, new FaultReason(message));
        }
    }

    public static class TaskTimeContractExtensions
    {
        public static TaskTime GetTaskTime(this TaskTimeContract contract)
        {
            // The frequency is matched by enum member name, so a contract value with no same-named
            // TaskFrequency makes Enum.Parse throw.
            return new TaskTime
            {
                Frequency = (TaskFrequency)Enum.Parse(typeof(TaskFrequency), contract.Frequency.ToString()),
                StartTime = contract.StartTime,
                DaysOfWeek = contract.DaysOfWeek
            };
        }
    }
}
