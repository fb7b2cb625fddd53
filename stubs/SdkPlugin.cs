// Stand-in for the sign-in SDK: the host sets loginInfo once the player is logged in.
public static class SdkPlugin
{
    public static LoginInfo loginInfo;

    public class LoginInfo
    {
        public string userId;
    }
}
