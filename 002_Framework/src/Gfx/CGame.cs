/// <summary>
/// Holds the scene ids under the names the HUD and menus use; both are the main scene
/// (ESceneId.MAIN).
/// </summary>
public static class CGame {

	public static class EScene {
		public const int eHUD = 2;
		public const int eGUI = 2;
	}

}
