using Framework;
using Microsoft.Xna.Framework.GamerServices;

/// <summary>
/// The avatars of the computer drivers, by the name drivers.xml gives them. A name gets its avatar
/// the first time it is asked for and keeps it, so a driver looks the same in every race; a driver
/// without an avatar name drives without one.
/// </summary>
public static class CPredefinedAvatars
{
    private static CDictionary<string, AvatarDescription> mAvatars = new CDictionary<string, AvatarDescription>();

    public static AvatarDescription GetByName(string name)
    {
        AvatarDescription avatar = null;
        if (!string.IsNullOrEmpty(name) && !mAvatars.Get(name, out avatar))
        {
            avatar = AvatarDescription.CreateRandom();
            mAvatars.Add(name, avatar);
        }
        return avatar;
    }
}
