using System;
using System.Collections.Generic;
using System.Linq;
using Valvarel.RemoteAdministrator.Installer;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Workflow;

namespace Valvarel.RemoteAdministrator.Helpers
{
    /// <summary>
    /// Holds process-wide static state: a queue of pending installs and a list of computers keyed
    /// by server task id.
    /// </summary>
    public class RemoteInstallerWithIp
    {
        private static Queue<IpInstallationProperty> _queueOfInstallationProperties; 
        /// <summary>
        /// Starts at most one scheduled installation at a time; the next one starts only after
        /// SetProcess(false) is called and this method runs again.
        /// </summary>
        public static void RemoteInstallationOneByOne()
        {
            if(_queueOfInstallationProperties is null || _queueOfInstallationProperties.Count() == 0){
                return;
            }
            if(_isFirstTime || !_isAnyProcess)
            {
                if(_queueOfInstallationProperties.Count() > 0){
                    var iip = _queueOfInstallationProperties.Dequeue();
                    // The dequeued installation runs once, 5 seconds from now.
                    WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(5), () =>
                    {
                            LansaRaInstaller.BeginInstallationWithIp(iip);
                    }, scheduleOnce: true);
                    // Marking a process active here is what blocks further dequeues until
                    // SetProcess(false).
                    SetProcess(processValue: true);
                    _isFirstTime = false;
                }
            }
        }
        /// <summary>
        /// SetProcess(false) ends the running installation and starts the next queued one.
        /// </summary>
        public static void SetProcess(bool processValue)
        {
            _isAnyProcess = processValue;
            if (!processValue)
            {
                RemoteInstallationOneByOne();
            }
        }
        public static void Enqueue(IpInstallationProperty ipInstallationProperty)
        {
            if (_queueOfInstallationProperties is null)
            {
                _queueOfInstallationProperties = new Queue<IpInstallationProperty>();
            }
            _queueOfInstallationProperties.Enqueue(ipInstallationProperty);
            RemoteInstallationOneByOne();
        }
        private static bool _isFirstTime = true;
        private static bool _isAnyProcess = false;

        private static List<RemoteComputerInfoDto> _computers = new List<RemoteComputerInfoDto>();

        /// <summary>
        /// Entries with a null computer or an empty task id are silently dropped. The same task id
        /// may be added more than once; GetAComputer returns the first.
        /// </summary>
        public static void AddNewComputer(Guid serverTaskId, Computer computer)
        {
            if (_computers is null)
            {
                _computers = new List<RemoteComputerInfoDto>();
            }
            if(computer is not null && serverTaskId != Guid.Empty){
                _computers.Add(new RemoteComputerInfoDto()
                {
                    computer = computer,
                    taskId = serverTaskId,
                });
            }
        }
        
        public static RemoteComputerInfoDto GetAComputer(Guid taskId)
        {
            return _computers.FirstOrDefault(x => x.taskId == taskId);
        }

        public static void RemoveTheComputer(RemoteComputerInfoDto rcid)
        {
            _computers.Remove(rcid);
        }
    }
}
