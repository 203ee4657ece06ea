/*
 * Builds a UserIdentity from device data fetched through a UserDeviceDataAgent. It is a lazily
 * created singleton whose constructor resolves the machine information agent from
 * InstanceContainer. Calls to GetUserIdentityAsync are serialized by a one-slot semaphore, and a
 * failed fetch still returns an identity holding whatever fields were set before the error.
 */
using EvritraAppsApi.Helper;
using EvritraAppsApi.Models.Identity;
using GenericMessagingAddin.Services.Cloud;
using GenericMessagingAddin.Shared.Utilities.Patterns.Ioc;
using System;
using System.Threading.Tasks;
using GenericMessagingAddin.Shared;

namespace GenericMessagingAddin.Utilities
{
    public class UserIdentityWrapper
    {
        private readonly IUserDeviceDataAgent _deviceDataAgent;

        private static readonly Lazy<UserIdentityWrapper> Instance =
           new Lazy<UserIdentityWrapper>(() => { return new UserIdentityWrapper(); });

        /// <summary>
        /// One slot, so concurrent callers wait and run the device data fetch one at a time.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _userIdentitySemaphoreSlim = new System.Threading.SemaphoreSlim(1);

        private UserIdentityWrapper()
        {
            // Runs on the first GetInstance call, so IMachineInformationAgent must already be
            // registered in the container by then.
            var machineInfoAgent = InstanceContainer.GetInstance().Resolve<IMachineInformationAgent>();

            _deviceDataAgent = new UserDeviceDataAgent(machineInfoAgent);
        }

        public static UserIdentityWrapper GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// Fetch errors are logged rather than thrown, and the partly filled or unfilled identity
        /// is returned; the finally releases the semaphore on both paths.
        /// </summary>
        public async Task<UserIdentity> GetUserIdentityAsync()
        {
            await _userIdentitySemaphoreSlim.WaitAsync();

            UserIdentity identity = new UserIdentity();
            try
            {
                UserDeviceDataAgent.UserDeviceData data = await _deviceDataAgent.GetUserDeviceDataAsync();

                identity.AnonymousDeviceId = data.AnonymousDeviceId;
                identity.AnonymousUserId = data.AnonymousUserId;
                identity.ClientAgentId = data.ClientId;

                identity.ClientAppId = "YOUR_CLIENT_APP_ID";
            }
            catch(System.Exception ex)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Error("UserIdentityWrapper: Cannot get identity. ErrMsg:" + ex.Message);
            }
            finally
            {
                _userIdentitySemaphoreSlim.Release();
            }
            return identity;
        }
    }
}
