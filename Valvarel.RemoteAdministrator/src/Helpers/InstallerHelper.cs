/*
 * Compares stored installers and deployments against the remote update service and rebuilds
 * deployments whose installer has a newer version. Init must run first, because it sets the
 * connection string and mapper that every other method shares. InstallerUpdate pairs each
 * deployment with its matching installer, queues a ScheduleUpdateInstaller for each pair that
 * needs work, and then checks the installers that matched no deployment on their own.
 * CreateNewDeployment takes such an item, replaces the old deployment with a fresh waiting one and
 * schedules the installer download or package build about one second later.
 */
using AutoMapper;
using Valvarel.RemoteAdministrator.Common.Core;
using Valvarel.RemoteAdministrator.Extensions;
using Valvarel.RemoteAdministrator.Installer;
using Valvarel.RemoteAdministrator.Models;
using Valvarel.RemoteAdministrator.Models.DataContracts;
using Valvarel.RemoteAdministrator.Workflow;
using weltaRel.ExceptionHandler;
using Microsoft.EntityFrameworkCore;
using ExceptionLanguage = weltaRel.ExceptionHandler.Models.Language;

namespace Valvarel.RemoteAdministrator.Helpers
{
    public class InstallerHelper
    {
        /// <summary>
        /// Static state shared by all calls; it stays null until Init sets it.
        /// </summary>
        private static string _connectionString = null!;
        private static IMapper _mapper = null!;

        public static void Init(string connectionString, IMapper mapper)
        {
            _connectionString = connectionString;
            _mapper = mapper;
        }
        public static async Task InstallerUpdate(Guid serverTaskId, string culture = "tr")
        {
            // Without a connection string no context can be built, so the method returns quietly;
            // an empty server task id also stops it.
            if (string.IsNullOrEmpty(_connectionString) || serverTaskId == Guid.Empty)
            {
                return;
            }

            var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            optionsBuilder.UseCustomContextOptionBuilder(_connectionString);
            // Each call opens its own context from the stored connection string, so it does not
            // depend on a request scope.
            using var dbContext = new ValvarelDbContext(optionsBuilder.Options);
            var deployments = await dbContext.Deployments.ToListAsync();

            // Installers with a version start out as candidates. Each one matched to a deployment
            // below is taken out, so afterwards the list holds only versioned installers that no
            // deployment uses.
            var installerToList = await dbContext.Installers.Where(x => x.Version != null).ToListAsync();

            foreach (var deployment in deployments)
            {
                // Matches on language, agent type, architecture and operating system and takes the
                // first hit. The same context returns the tracked instance already in
                // installerToList, so the Remove below finds it.
                var existInstaller = await dbContext.Installers.FirstOrDefaultAsync(x =>
                    x.Language == deployment.Language && x.AgentType == deployment.AgentType &&
                    x.Architecture == deployment.Architecture &&
                    x.ValvarelOperatingSystem == deployment.ValvarelOperatingSystem);

                if (existInstaller is not null)
                {
                    var installerDto = _mapper.Map<InstallerDto>(existInstaller);
                    installerToList.Remove(existInstaller);

                    // When the installer has a version, this call overwrites installerDto.Version
                    // with the deployment's version, and the queued item carries that changed DTO.
                    var status = IsUpdateAvailableInstallerAndDeployment(installerDto, deployment, culture);

                    // Only these three statuses queue a rebuild; NoUpdateFound leaves the
                    // deployment alone. The offline file named after the deployment id is deleted
                    // once the rebuild is queued.
                    if (status == DeploymentCheckerStatus.HasUpdateDeploymentAndHasUpdateInstaller ||
                        status == DeploymentCheckerStatus.NoUpdateDeploymentAndHasUpdateInstaller ||
                        status == DeploymentCheckerStatus.HasInstallerButNoDeployment)
                    {
                        var scheduleUpdateInstaller = new ScheduleUpdateInstaller
                        {
                            Culture = culture,
                            Deployment = deployment,
                            InstallerDto = installerDto,
                            DeploymentCheckerStatus = status
                        };

                        ScheduleUpdateInstallerHelper.Enqueue(scheduleUpdateInstaller);
                        var offlineFilePath = Path.GetFullPath(Path.Combine(ValvarelWebHost.OfflineInstallersPath(), scheduleUpdateInstaller.Deployment.Id.ToString()));

                        if (File.Exists(offlineFilePath))
                        {
                            File.Delete(offlineFilePath);
                        }
                    }
                }
            }

            foreach (var installer in installerToList)
            {
                var installerDto = _mapper.Map<InstallerDto>(installer);
                // Installers not tied to any deployment are queued with no deployment and status
                // NoDeploymentNoInstaller when the service reports a newer version.
                var isExistUpdateInstaller = InstallerUpdateChecker.IsUpdateExist(installerDto);

                if (isExistUpdateInstaller)
                {
                    var scheduleUpdateInstaller = new ScheduleUpdateInstaller
                    {
                        Culture = culture,
                        Deployment = null,
                        InstallerDto = installerDto,
                        DeploymentCheckerStatus = DeploymentCheckerStatus.NoDeploymentNoInstaller
                    };

                    ScheduleUpdateInstallerHelper.Enqueue(scheduleUpdateInstaller);
                }
            }
        }

        public static DeploymentCheckerStatus IsUpdateAvailableInstallerAndDeployment(InstallerDto installerDto, Deployment deployment, string culture = "tr")
        {
            DeploymentCheckerStatus status;

            // An installer without a version is treated as having no deployment yet, and the
            // update service is not asked.
            if (installerDto.Version == null)
            {
                return DeploymentCheckerStatus.HasInstallerButNoDeployment;
            }

            var nowVersion = installerDto.Version;
            // The order matters: the service is first asked about the installer's own version,
            // then Version is replaced with the deployment's version and the service is asked
            // again with the changed DTO.
            var isUpdateAvailableInstaller = InstallerUpdateChecker.IsUpdateExist(installerDto, culture);

            installerDto.Version = deployment.Version;
            var isUpdateAvailableDeployment = InstallerUpdateChecker.IsUpdateExist(installerDto, culture);

            // Examples: installer 2.0 and deployment 2.0 with no newer release gives
            // NoUpdateFound. Installer 2.0 with a newer release and deployment 1.0 gives
            // HasUpdateDeploymentAndHasUpdateInstaller. Installer 2.0 with no newer release and
            // deployment 1.0 gives NoUpdateDeploymentAndHasUpdateInstaller. If the deployment's
            // version has no update, the result is NoUpdateFound.
            if ((!isUpdateAvailableInstaller && deployment.Version == nowVersion) ||
                !isUpdateAvailableDeployment)
            {
                status = DeploymentCheckerStatus.NoUpdateFound;
            }
            else if (isUpdateAvailableInstaller)
            {
                status = DeploymentCheckerStatus.HasUpdateDeploymentAndHasUpdateInstaller;
            }
            else
            {
                status = DeploymentCheckerStatus.NoUpdateDeploymentAndHasUpdateInstaller;
            }

            return status;
        }

        public static async Task CreateNewDeployment(ScheduleUpdateInstaller scheduleUpdateInstaller)
        {
            var optionsBuilder = new DbContextOptionsBuilder<ValvarelDbContext>();
            optionsBuilder.UseCustomContextOptionBuilder(_connectionString);

            using var dbContext = new ValvarelDbContext(optionsBuilder.Options);

            // The old deployment's offline file is removed before its row, so it is gone even if
            // the row delete fails.
            var offlineFilePath = Path.GetFullPath(Path.Combine(ValvarelWebHost.OfflineInstallersPath(), scheduleUpdateInstaller.Deployment.Id.ToString()));

            if (File.Exists(offlineFilePath))
            {
                File.Delete(offlineFilePath);
            }

            try
            {
                dbContext.Deployments.Remove(scheduleUpdateInstaller.Deployment);
                await dbContext.SaveChangesAsync();
            }
            catch (Exception e)
            {
                // A failed delete is handed to the exception handler, and the method goes on, so a
                // new deployment is still created.
                ExceptionHandler.GetExceptionMessage(e, ExceptionLanguage.Turkish);
            }

            // The new deployment copies the old one's target fields and starts as Waiting; an
            // empty GroupId is stored as null.
            var newDeployment = new Deployment
            {
                AgentType = scheduleUpdateInstaller.Deployment.AgentType,
                Architecture = scheduleUpdateInstaller.Deployment.Architecture,
                ValvarelOperatingSystem = scheduleUpdateInstaller.Deployment.ValvarelOperatingSystem,
                Host = scheduleUpdateInstaller.Deployment.Host,
                Language = scheduleUpdateInstaller.Deployment.Language,
                Status = DeploymentStatus.Waiting,
                GroupId = scheduleUpdateInstaller.Deployment.GroupId == Guid.Empty
                    ? null
                    : scheduleUpdateInstaller.Deployment.GroupId
            };

            dbContext.Deployments.Add(newDeployment);
            // It is saved before the DTO is built and the work is scheduled, so the row and its Id
            // exist when the delayed task uses them.
            await dbContext.SaveChangesAsync();


            var createInstallerDto = new CreateInstallerDto
            {
                Host = newDeployment.Host
            };

            // An undefined language leaves the DTO's own default language in place.
            if (newDeployment.Language != Language.Undefined)
            {
                createInstallerDto.Language = newDeployment.Language;
            }

            createInstallerDto.Platforms = [(int)newDeployment.ValvarelOperatingSystem];
            createInstallerDto.Edition = newDeployment.AgentType;
            // A null group turns back into Guid.Empty for the DTO.
            createInstallerDto.GroupId = newDeployment.GroupId ?? Guid.Empty;

            // These two statuses first download the installer by the queued installer's id and
            // then create the deployment. Every other status only builds a package for the new
            // deployment. Both closures capture newDeployment and createInstallerDto and run about
            // one second later.
            if (scheduleUpdateInstaller.DeploymentCheckerStatus is DeploymentCheckerStatus.HasUpdateDeploymentAndHasUpdateInstaller or DeploymentCheckerStatus.HasInstallerButNoDeployment)
            {
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(1), async () =>
                {
                    var assignDeploymentsInPackageHelper = new LansaRaInstaller();

                    await assignDeploymentsInPackageHelper.DownloadInstallerAndCreateDeployment(
                        scheduleUpdateInstaller.InstallerDto.Id,
                        newDeployment.Id,
                        scheduleUpdateInstaller.Culture, true, createInstallerDto);
                });
            }
            else
            {
                WorkflowTaskScheduler.Schedule(TimeSpan.FromSeconds(1), async () =>
                {
                    var assignDeploymentsInPackageHelper = new LansaRaInstaller();

                    await assignDeploymentsInPackageHelper.CreateInstallerPackage([newDeployment.Id],
                        createInstallerDto, scheduleUpdateInstaller.Culture);
                });
            }
        }
    }
}
