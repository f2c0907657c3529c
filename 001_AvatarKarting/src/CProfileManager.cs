/*
 * Tracks which local gamer's profile the game uses and sends the menus back to the start window
 * when that gamer signs in or out. The constructor stores the instance for static access through
 * Global, and Initialize subscribes to the gamer services sign-in and sign-out events.
 * SelectProfile builds the profile for a controller with the current title name, so SetTitleName
 * must run first for the profile to receive it. Name and avatar lookups use a given default name
 * or a random avatar when not on Xbox or when nobody is signed in on that index.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

using Framework;
using Framework.Gui;

public class CProfileManager : GameComponent
{
	/// <summary>
	/// Set by the constructor; a later construction replaces it.
	/// </summary>
	static private CProfileManager mInstance;

	private CPlayerProfile mPlayer;
	private string mTitleName;

	public CProfileManager(Game game) : base(game)
	{
		mInstance = this;
		mPlayer = null;
		mTitleName = "";
	}

	public override void Initialize()
	{
		base.Initialize();

		// register for sign in/out events
		SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(SignInHandler);
		SignedInGamer.SignedOut += new EventHandler<SignedOutEventArgs>(SignOutHandler);
	}

	public override void Update(GameTime gameTime)
	{
		base.Update(gameTime);
	}

	// ---------------------------------------------------------------------------------------------

	static public CProfileManager Global() { return mInstance; }
	
	// ---------------------------------------------------------------------------------------------

	public void SelectProfile(PlayerIndex index)
	{
		mPlayer = new CPlayerProfile(index, mTitleName);
	}
	/// <summary>
	/// True only when a profile has been selected and it reports that its gamer is signed in.
	/// </summary>
	public bool CanGetProfile() { return ((mPlayer != null) && (mPlayer.IsSignedIn())) ? true : false; }
	public CPlayerProfile GetProfile() { return mPlayer; }

	// ---------------------------------------------------------------------------------------------

	public string GetPlayerName(PlayerIndex index, string defaultName)
	{
		if (CPlatform.IsXbox() && Gamer.SignedInGamers[index] != null)
			return Gamer.SignedInGamers[index].Gamertag;

		return defaultName;
	}

	public AvatarDescription GetAvatar(PlayerIndex index)
	{
		if (CPlatform.IsXbox() && (Gamer.SignedInGamers[index] != null) && (Gamer.SignedInGamers[index].Avatar.IsValid))
			return Gamer.SignedInGamers[index].Avatar;

		// Creates a new random avatar on every call.
		return  AvatarDescription.CreateRandom();
	}

	// ---------------------------------------------------------------------------------------------

	public void SetTitleName(string name)	{ mTitleName = name; }
	public string GetTitleName()			{ return mTitleName; }
	
	// ---------------------------------------------------------------------------------------------

	private void SignInHandler(object sender, SignedInEventArgs arg)
	{
		// Reacts only to events for the selected profile's controller index; both handlers close
		// every window and reopen StartWindow.
		if ((mPlayer != null) && (mPlayer.GetIndex() == arg.Gamer.PlayerIndex))
		{
			CWindowManager.CloseAllWindows();
			CWindowManager.OpenWindow("StartWindow");
		}
	}

	// ---------------------------------------------------------------------------------------------

	private void SignOutHandler(object sender, SignedOutEventArgs arg)
	{
		if ((mPlayer != null) && (mPlayer.GetIndex() == arg.Gamer.PlayerIndex))
		{
			CWindowManager.CloseAllWindows();
			CWindowManager.OpenWindow("StartWindow");
		}
	}
}
