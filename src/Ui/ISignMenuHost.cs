using System.Collections.Generic;

namespace SteveTheTroll.Ui
{
  /// <summary>
  /// What the sign window needs from its owner: texts, the fonts and the name length, the live
  /// preview, saving, closing, and the player's preferred style (SavePreferred above 0 = saved,
  /// LoadPreferred null = none kept).
  /// </summary>
  internal interface ISignMenuHost
  {
    string T(string key, params string[] args);
    IList<string> Fonts { get; }
    int MaxLetters { get; }
    void Preview(string name, SignStyle style);
    void Save(string name, SignStyle style);
    void Close(string why);
    int SavePreferred(SignStyle style);
    SignStyle LoadPreferred();
  }
}
