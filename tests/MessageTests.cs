/*
 * Checks that each game message comes back unchanged after being packed into bytes and rebuilt
 * from them. RoundTrip packs a message into the shared CSession's packet writer and rebuilds it
 * from the taken bytes with CMessage.CreateFromByteArray. It then asserts that the code matches
 * and the rebuilt message has the expected type. The one test passes six kinds of message through
 * RoundTrip and compares every getter with the value packed.
 */
using Framework;
using Framework.Online;
using AvatarKarting;
using Microsoft.Xna.Framework.GamerServices;
using Xunit;

public class MessageTests
{
    // Packs a message into the session's writer and reads the packet back as CSession receives one:
    // the header, then the message CMessageFactory makes for its code, unpacked.
    static T RoundTrip<T>(CMessage sent) where T : CMessage
    {
        // The session is made once and is reached afterward only through CSession.Global(), so
        // every round trip writes through the same packet writer.
        if (CSession.Global() == null)
            new CSession(null, new CMessageFactory());
        sent.Pack();
        // The bytes taken here are those Pack just wrote into the global writer, so nothing is
        // left over for the next round trip.
        CMessage received = CMessage.CreateFromByteArray(CSession.Global().GetPacketWriter().TakeData());
        Assert.Equal(sent.GetCode(), received.GetCode());
        return Assert.IsType<T>(received);
    }

    [Fact]
    public void EachMessagePacksAndUnpacksThroughTheFactoryToEqualValues()
    {
        CRaceSetupMessage race = RoundTrip<CRaceSetupMessage>(new CRaceSetupMessage("11", true, 3, 2));
        Assert.Equal(("11", true, 3, 2), (race.GetTrackName(), race.GetReverse(), race.GetNumLaps(), race.GetGameMode()));

        AvatarDescription avatar = AvatarDescription.CreateRandom();
        CCarSetupMessage car = RoundTrip<CCarSetupMessage>(new CCarSetupMessage("01", new TColor(1.0f, 0.5f, 0.25f, 0.75f), "UK", avatar));
        Assert.Equal(("01", new TColor(1.0f, 0.5f, 0.25f, 0.75f), "UK"), (car.GetCarName(), car.GetColor(), car.GetFlag()));
        // The avatar is compared by its Description text, not as the same object.
        Assert.Equal(avatar.Description, car.GetAvatarDescription().Description);

        Assert.Equal(1234, RoundTrip<CPlayerScoreMessage>(new CPlayerScoreMessage(1234)).GetScore());

        CCarPositionMessage.TData data;
        data.mPosition = new TVector2(1.5f, -2.0f);
        data.mRotation = new TAngle(30.0f, true);
        data.mLinearVelocity = new TVector2(3.0f, 4.0f);
        data.mAngularVelocity = new TAngle(-10.0f, true);
        CCarPositionMessage position = new CCarPositionMessage();
        position.AddData(data);
        CCarPositionMessage.TData got = RoundTrip<CCarPositionMessage>(position).GetData();
        Assert.Equal((1.5f, -2.0f, 3.0f, 4.0f), (got.mPosition.mX, got.mPosition.mY, got.mLinearVelocity.mX, got.mLinearVelocity.mY));
        Assert.Equal(30.0f, got.mRotation.ToDegrees(true), 3);
        // An angle of -10 degrees reads back as 350 through ToDegrees(true), so the expected value
        // is the wrapped one; both angles are checked to 3 decimal places.
        Assert.Equal(350.0f, got.mAngularVelocity.ToDegrees(true), 3);

        CCarInputMessage input = RoundTrip<CCarInputMessage>(new CCarInputMessage(-0.5f, 0.25f, 0.75f, true, false));
        Assert.Equal((-0.5f, 0.25f, 0.75f, true, false), (input.GetSteering(), input.GetThrottle(), input.GetBrake(), input.GetReversing(), input.GetTurbo()));

        CScoreBoard board = new CScoreBoard(5, true, 30, 10000, 3600000);
        board.Insert("Ann", 62000);
        board.Insert("Bob", 61000);
        CScoreBoard gotBoard = RoundTrip<CScoreBoardMessage>(new CScoreBoardMessage(board)).GetScoreBoard();
        // Two inserts give two entries; the id and the order flag echo the constructor's first two
        // arguments, 5 and true.
        Assert.Equal((5, true, 2), (gotBoard.GetId(), gotBoard.GetAscendingOrder(), gotBoard.GetNumEntries()));
        Assert.Equal(board.BuildString(0, 1, false), gotBoard.BuildString(0, 1, false));
    }
}
