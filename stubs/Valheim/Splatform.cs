// Stand-in for Valheim's Splatform platform layer and UserInfo (the game is not available here): written from this project's calls.
namespace Splatform
{
    public readonly struct PlatformUserID : System.IEquatable<PlatformUserID>
    {
        public readonly string m_platform;
        public readonly string m_userID;

        public PlatformUserID(string platform, string userID) { m_platform = platform ?? ""; m_userID = userID ?? ""; }
        public bool Equals(PlatformUserID other) { return m_platform == other.m_platform && m_userID == other.m_userID; }
        public override bool Equals(object obj) { return obj is PlatformUserID o && Equals(o); }
        public override int GetHashCode() { return (m_platform + "_" + m_userID).GetHashCode(); }
        public override string ToString() { return string.IsNullOrEmpty(m_platform) ? m_userID ?? "" : m_platform + "_" + m_userID; }
    }

    public class User
    {
        /// <summary>
        /// The local user in this stub is a fixed ID and name, while the game takes them from the
        /// account signed in to the platform.
        /// </summary>
        public PlatformUserID PlatformUserID = new PlatformUserID("Steam", "76561190000000001");
        public string DisplayName = "Viking";
    }

    public class Platform
    {
        public User LocalUser = new User();
    }

    public static class PlatformManager
    {
        public static Platform DistributionPlatform = new Platform();
    }
}

public class UserInfo
{
    public string Name;
    public Splatform.PlatformUserID UserId;

    public static UserInfo GetLocalUser()
    {
        Splatform.User user = Splatform.PlatformManager.DistributionPlatform.LocalUser;
        return new UserInfo { Name = user.DisplayName, UserId = user.PlatformUserID };
    }
}
