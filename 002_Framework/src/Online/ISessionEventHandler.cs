namespace Framework.Online
{
    /// <summary>
    /// Callbacks for session state changes, raised by the session implementation.
    /// </summary>
    public interface ISessionEventHandler
    {
        /// <summary>
        /// Player joined
        /// </summary>
        void OnPlayerJoined(CPlayer player);

        /// <summary>
        /// Player left
        /// </summary>
        void OnPlayerLeft(CPlayer player);

        /// <summary>
        /// Game started by the leader
        /// </summary>
        void OnGameStarted();

        /// <summary>
        /// Game ended by the leader
        /// </summary>
        void OnGameEnded();

        /// <summary>
        /// Session ended by a player (since the session is equal to a game)
        /// </summary>
        void OnSessionEnded();

        /// <summary>
        /// Update, should be called periodically or by a thread
        /// </summary>
        void OnUpdate(TTime elapsed);

        /// <summary>
        /// We got an invite message
        /// </summary>
        void OnJoinInvited();
    }
}
