// Stand-in for Telerik.SvgIcons: the icons the Viewer names, without art; each renders as a placeholder carrying its name.
namespace Telerik.SvgIcons
{
    public sealed class SvgIcon
    {
        private SvgIcon(string name) => Name = name;

        public static SvgIcon ArrowRotateCw { get; } = new SvgIcon("arrow-rotate-cw");
        public static SvgIcon BrightnessContrast { get; } = new SvgIcon("brightness-contrast");
        public static SvgIcon Check { get; } = new SvgIcon("check");
        public static SvgIcon FileWord { get; } = new SvgIcon("file-word");
        public static SvgIcon Folder { get; } = new SvgIcon("folder");
        public static SvgIcon FolderOpen { get; } = new SvgIcon("folder-open");
        public static SvgIcon Gear { get; } = new SvgIcon("gear");
        public static SvgIcon InfoCircle { get; } = new SvgIcon("info-circle");
        public static SvgIcon ListUnordered { get; } = new SvgIcon("list-unordered");

        public string Name { get; }

        public override string ToString() => Name;
    }
}
