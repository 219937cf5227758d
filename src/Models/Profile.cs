/*
 * Holds a profile's identifier, display name, identity type, role and the owning user or group.
 */
namespace PIVPN.WindowsManager.Models
{
    public sealed class Profile
    {
        public string ProfileId { get; set; }
        public string DisplayName { get; set; }
        public IdentityType Identity { get; set; }
        public Role Role { get; set; }
        public string OwnerUserOrGroup { get; set; }
    }
}
