/// <summary>
/// Message kinds numbered from 0, covering race setup, race flow, car state and scores.
/// </summary>
public enum EMessage
{
    RACE_SETUP,
    CAR_SETUP,
    PLAYER_SCORE,
    START_RACE,
    READY_TO_RACE,
    BEGIN_COUNTDOWN,
    RESTART_RACE,
    QUIT_RACE,
    PLAYER_LEFT_RACE,
    CAR_POSITION,
    CAR_INPUT,
    SCOREBOARD
};
