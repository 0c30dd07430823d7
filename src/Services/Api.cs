/*
 * Declares four immutable positional records with value equality, holding server status, news
 * entries, an authentication token with nickname, and mod entries.
 */
namespace ValnoZo.Services;

public record ApiStatus(
    string Address,
    string FullAddress,
    string Version,
    int Online,
    int Max,
    bool OnlineNow,
    string Motd
);

public record ApiNews(
    string Date,
    string Text
);

public record ApiAuth(
    string Token,
    string Nickname
);

public record ApiMod(
    string Name,
    string Version,
    bool Required,
    string File
);
