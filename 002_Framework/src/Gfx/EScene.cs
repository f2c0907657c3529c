namespace Framework.Gfx {

	/// <summary>
	/// Scene ids by what is drawn in them; both are the main scene (ESceneId.MAIN).
	/// </summary>
	public static class EScene {
		public const int GAME = 2;
		public const int TRACK = 2;
	}

}
