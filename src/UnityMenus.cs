/// <summary>
/// Indexes of MenuUIController.menuElements used by name (the same list the code also indexes with literals:
/// 0 root panel, 2 player lobby, 4 first panel, 6 GM panel).
/// </summary>
public enum UnityMenus
{
    /// <summary>The root panel: choose to host (GM) or join (player).</summary>
    MainMenu = 0,
    /// <summary>Sign up / sign in, the first panel shown.</summary>
    SignUpIn = 4,
    /// <summary>Choose a display name after the first sign-in.</summary>
    EnterUsername = 5
}
