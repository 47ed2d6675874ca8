namespace Garlalor.Core.Auth;

/// <summary>取り出し側（Mozart 登録・AI リレー呼び出し）が見る結果。<c>State</c> だけ見れば足りる設計。
/// 呼び出し側は「Ready のとき <c>Value</c> を付ける／それ以外なら付けずに動く」と分岐するだけ <see cref="TokenState"/>。</summary>
public readonly record struct AccessToken(TokenState State, string? Value);
