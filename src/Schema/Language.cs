namespace Mosaik
{
    /// <summary>
    /// Languages known to the client. The first five members are markers, not languages. The ISO-code
    /// members (eng, Da, ...) are other names of the full ones, declared after them so that ToString()
    /// gives the full name.
    /// </summary>
    public enum Language
    {
        Unknown = 0,
        NotSet,
        Unspecified,
        Default,
        Any,

        English,
        Danish,
        Dutch,
        Finnish,
        French,
        German,
        Italian,
        Norwegian,
        Polish,
        Portuguese,
        Russian,
        Spanish,
        Swedish,
        Chinese,
        Japanese,
        Korean,
        Arabic,

        eng = English,
        Da = Danish,
    }
}

namespace Mosaik.Schema
{
    /// <summary>
    /// The language as sent over the wire. Same members and values as <see cref="Mosaik.Language"/>, so
    /// the two are cast into each other freely.
    /// </summary>
    public enum LanguageDTO
    {
        Unknown = Mosaik.Language.Unknown,
        NotSet = Mosaik.Language.NotSet,
        Unspecified = Mosaik.Language.Unspecified,
        Default = Mosaik.Language.Default,
        Any = Mosaik.Language.Any,

        English = Mosaik.Language.English,
        Danish = Mosaik.Language.Danish,
        Dutch = Mosaik.Language.Dutch,
        Finnish = Mosaik.Language.Finnish,
        French = Mosaik.Language.French,
        German = Mosaik.Language.German,
        Italian = Mosaik.Language.Italian,
        Norwegian = Mosaik.Language.Norwegian,
        Polish = Mosaik.Language.Polish,
        Portuguese = Mosaik.Language.Portuguese,
        Russian = Mosaik.Language.Russian,
        Spanish = Mosaik.Language.Spanish,
        Swedish = Mosaik.Language.Swedish,
        Chinese = Mosaik.Language.Chinese,
        Japanese = Mosaik.Language.Japanese,
        Korean = Mosaik.Language.Korean,
        Arabic = Mosaik.Language.Arabic,

        eng = English,
        Da = Danish,
    }
}
