using System.Collections.Generic;

namespace MidgardPlusLauncher.Core;

/// <summary>
/// 設定ウィンドウの1キーに対し、メイン編集欄をドロップダウンに置き換えるバインド投影。値は常に
/// 「ini の文字列」のままなのでシリアライザへの波及はない。Options は先頭が既定値に対応する順序で
/// 入れること（ルールカタログの Options と同じ約束）。Labels が無いキーはそのままの文字列を候補表示。
/// </summary>
/// <param name="Section">設定ファイルのセクション名（未定義ならキーの先頭から推定）。</param>
/// <param name="Key">設定キー。</param>
/// <param name="Kind">ドロップダウンの種類（既定値の組み合わせは <see cref="PickerKind"/> 参照）。</param>
/// <param name="Options">選択肢。先頭が既定値。未定義値では Options[0] が採用される。</param>
/// <param name="Hint">入力ヒント（数値形式や注意点）。空ならツールチップを付けない。</param>
/// <param name="EmptyText">値が空（未設定）のときに候補表示を出す時の表示文字列。既定値として幅計算にも使う。</param>
/// <param name="Labels">候補の ini 値→日本語注記（任意）。設定後の候補一覧に併記される。</param>
public sealed record SettingPicker(
    string Section,
    string Key,
    PickerKind Kind,
    IReadOnlyList<string> Options,
    string Hint,
    string EmptyText,
    IReadOnlyDictionary<string, string>? Labels = null)
{
    /// <summary>候補の表示文字列（Labels に無ければ ini 値そのもの）。</summary>
    public string LabelFor(string option) =>
        Labels is not null && Labels.TryGetValue(option, out var label) ? label : option;
}
