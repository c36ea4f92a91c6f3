namespace JaldaTec.Kernel.Ui
{
    /// <summary>One Rhino command of the catalog: name, group id, labels and vi/en/ja descriptions.</summary>
    public sealed class CommandInfo
    {
        /// <summary>The Vietnamese and Japanese labels start as the English label until the label table sets them.</summary>
        public CommandInfo(string name, string group, string label, string vi, string en, string ja)
        {
            Name = name;
            Group = group;
            Label = label;
            LabelVi = label;
            LabelJa = label;
            DescriptionVi = vi;
            DescriptionEn = en;
            DescriptionJa = ja;
        }

        public string Name { get; }
        public string Group { get; }
        public string Label { get; }
        public string LabelVi { get; set; }
        public string LabelJa { get; set; }
        public string DescriptionVi { get; }
        public string DescriptionEn { get; }
        public string DescriptionJa { get; }

        /// <summary>Name of the command this one was merged into; null when it stands on its own.</summary>
        public string AliasOf { get; set; }

        /// <summary>A merge alias gets no button.</summary>
        public bool Hidden => !string.IsNullOrEmpty(AliasOf);
    }

    /// <summary>A toolbar group: id and its vi/en/ja names.</summary>
    public sealed class CommandGroup
    {
        public CommandGroup(string id, string vi, string en, string ja)
        {
            Id = id;
            NameVi = vi;
            NameEn = en;
            NameJa = ja;
        }

        public string Id { get; }
        public string NameVi { get; }
        public string NameEn { get; }
        public string NameJa { get; }
    }

    public enum UiLanguage
    {
        En,
        Vi,
        Ja,
    }
}
