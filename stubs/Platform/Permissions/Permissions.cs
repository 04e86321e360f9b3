// Stand-in for Plugin.Permissions (not served here). Whether the user grants location is a setting
// of the stand-in device (StandIns.HostDevice.LocationPermission); as on Android, the rationale is
// due once a request has been refused.
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;
using StandIns;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Location,
    }

    public enum PermissionStatus
    {
        Denied,
        Granted,
    }
}

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();
    }

    public class PermissionsImplementation
    {
        bool m_refused;

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            return Task.FromResult(HostDevice.LocationPermission ? PermissionStatus.Granted : PermissionStatus.Denied);
        }

        public Task<bool> ShouldShowRequestPermissionRationaleAsync(Permission permission)
        {
            return Task.FromResult(m_refused && !HostDevice.LocationPermission);
        }

        /// <summary>The user answers the system prompt as the device setting says.</summary>
        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var results = new Dictionary<Permission, PermissionStatus>();
            foreach (var permission in permissions)
                results[permission] = HostDevice.LocationPermission ? PermissionStatus.Granted : PermissionStatus.Denied;
            if (!HostDevice.LocationPermission)
                m_refused = true;
            return Task.FromResult(results);
        }
    }
}
