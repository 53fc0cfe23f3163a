/*
 * Records for a signed-in user and a session token with expiry.
 */
namespace ElriTec.Launcher;

public record User(
    string Username,
    int AccountId,
    bool IsGm,
    string GameLanguage = "en"
);

public record Session(
    string Token,
    long Expires,
    User User
);
