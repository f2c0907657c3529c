/*
 * Keeps what session messages say about one player: the car name, colour, flag and avatar from a
 * car setup message, the latest score, and whether the player is in the lobby. OnMessage sends
 * each message to a handler by its code, the getters return the last values stored, and
 * OnStartRace and a lobby exit message switch the lobby flag.
 */
using System;
using Microsoft.Xna.Framework.GamerServices;
using Framework;
using Framework.Audio;
using Framework.Gui;
using Framework.Online;
using AvatarKarting;

public class CPlayerProperties : IMessageReceiver
{
	private string mCarName;
	private TColor mColor;
	private string mFlag;
	private AvatarDescription mAvatarDesc;
	private bool mInLobby;
	private int mScore;

	public CPlayerProperties()
	{
		// A new player counts as being in the lobby until OnStartRace is called.
		mInLobby = true;
	}

	public void OnMessage(CMessage msg, CPlayer player)
	{
		switch (msg.GetCode())
		{
			case CMessage.TCode.CAR_SETUP:
				// The as cast gives null for an object of another type, and the handler then
				// ignores it.
				OnCarSetupMsg(msg as CCarSetupMessage);
				break;
			case CMessage.TCode.LOBBY_EXIT_MSG:
				mInLobby = true;
				break;
			case CMessage.TCode.PLAYER_SCORE:
				OnPlayerScoreMsg(msg as CPlayerScoreMessage);
				break;
		}
	}

	private void OnCarSetupMsg(CCarSetupMessage msg)
	{
		if (msg != null)
		{
			mCarName = msg.GetCarName();
			mColor = msg.GetColor();
			mFlag = msg.GetFlag();
			mAvatarDesc = msg.GetAvatarDescription();
		}
	}

	void OnPlayerScoreMsg(CPlayerScoreMessage msg)
	{
		if (msg != null)
		{
			mScore = msg.GetScore();
		}
	}

	public String GetCarName()
	{
		return mCarName;
	}

	public TColor GetColor()
	{
		return mColor;
	}

	public string GetFlag()
	{
		return mFlag;
	}

	public AvatarDescription GetAvatarDescription()
	{
		return mAvatarDesc;
	}

	public bool IsInLobby()
	{
		return mInLobby;
	}

	public int GetScore()
	{
		return mScore;
	}

	public void OnStartRace()
	{
		mInLobby = false;
	}
}
