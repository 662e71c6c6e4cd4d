namespace CCLockEject
{
    /// <summary>
    /// Result of an action. The elevated instance exits with it, so each value is a valid exit code;
    /// PASSWORD_FAILURE is -2, the code the eject handlers compare with.
    /// </summary>
    enum STATUS
    {
        ERROR = 0,
        SUCCESS = 1,
        EXCEPTION = 2,
        CANCEL = 3,
        PASSWORD_SUCCESS = 4,
        PASSWORD_INVALID = 5,
        PASSWORD_FAILURE = -2
    }
}
