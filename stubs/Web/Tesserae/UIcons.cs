// Stands in for Tesserae's UIcons: the icon set, a value type whose text is the icon's CSS class.
using System;

namespace Tesserae
{
    public readonly struct UIcons : IEquatable<UIcons>
    {
        private readonly string _class;

        private UIcons(string cssClass) { _class = cssClass; }

        internal static UIcons Of(string weight, string name) => new UIcons("fi-" + weight + "-" + name);

        public override string ToString() => _class ?? "";
        public bool Equals(UIcons other) => _class == other._class;
        public override bool Equals(object obj) => obj is UIcons other && Equals(other);
        public override int GetHashCode() => (_class ?? "").GetHashCode();

        public static readonly UIcons Add = Of("rr", "add");
        public static readonly UIcons AddCircle = Of("rr", "add-circle");
        public static readonly UIcons Add_user = Of("rr", "add-user");
        public static readonly UIcons AngleLeft = Of("rr", "angle-left");
        public static readonly UIcons AngleRight = Of("rr", "angle-right");
        public static readonly UIcons AngleSmallRight = Of("rr", "angle-small-right");
        public static readonly UIcons ArrowNarrowLeft = Of("rr", "arrow-narrow-left");
        public static readonly UIcons ArrowNarrowRight = Of("rr", "arrow-narrow-right");
        public static readonly UIcons ArrowRight = Of("rr", "arrow-right");
        public static readonly UIcons Asterisk = Of("rr", "asterisk");
        public static readonly UIcons Badge = Of("rr", "badge");
        public static readonly UIcons BiArrowsArrowsAltHorizontal = Of("rr", "bi-arrows-arrows-alt-horizontal");
        public static readonly UIcons BlockQuestion = Of("rr", "block-question");
        public static readonly UIcons Box = Of("rr", "box");
        public static readonly UIcons Broadcast = Of("rr", "broadcast");
        public static readonly UIcons Calendar = Of("rr", "calendar");
        public static readonly UIcons Chart = Of("rr", "chart");
        public static readonly UIcons ChartArea_Alt = Of("rr", "chart-area-alt");
        public static readonly UIcons ChartMixed = Of("rr", "chart-mixed");
        public static readonly UIcons ChartPie = Of("rr", "chart-pie");
        public static readonly UIcons Check = Of("rr", "check");
        public static readonly UIcons CheckCircle = Of("rr", "check-circle");
        public static readonly UIcons Checked = Of("rr", "checked");
        public static readonly UIcons Checkmark = Of("rr", "checkmark");
        public static readonly UIcons CirclePlus = Of("rr", "circle-plus");
        public static readonly UIcons CirclePlusRoundedIcon = Of("rr", "circle-plus-rounded-icon");
        public static readonly UIcons Circle_plus = Of("rr", "circle-plus");
        public static readonly UIcons ClipboardCheck = Of("rr", "clipboard-check");
        public static readonly UIcons ClipboardList = Of("rr", "clipboard-list");
        public static readonly UIcons Clock = Of("rr", "clock");
        public static readonly UIcons Close = Of("rr", "close");
        public static readonly UIcons ClosedCaptioning = Of("rr", "closed-captioning");
        public static readonly UIcons CloudUploadAlt = Of("rr", "cloud-upload-alt");
        public static readonly UIcons Code = Of("rr", "code");
        public static readonly UIcons Cog = Of("rr", "cog");
        public static readonly UIcons Collaboration = Of("rr", "collaboration");
        public static readonly UIcons Configuration = Of("rr", "configuration");
        public static readonly UIcons Console = Of("rr", "console");
        public static readonly UIcons CopyAlt = Of("rr", "copy-alt");
        public static readonly UIcons Cross = Of("rr", "cross");
        public static readonly UIcons CrossCircle = Of("rr", "cross-circle");
        public static readonly UIcons CrossSmall = Of("rr", "cross-small");
        public static readonly UIcons Cubes = Of("rr", "cubes");
        public static readonly UIcons Dashboards = Of("rr", "dashboards");
        public static readonly UIcons DataTransfer = Of("rr", "data-transfer");
        public static readonly UIcons Delete = Of("rr", "delete");
        public static readonly UIcons Disk = Of("rr", "disk");
        public static readonly UIcons DocumentCopyTwoPages = Of("rr", "document-copy-two-pages");
        public static readonly UIcons Download = Of("rr", "download");
        public static readonly UIcons DownloadCircle = Of("rr", "download-circle");
        public static readonly UIcons Edit = Of("rr", "edit");
        public static readonly UIcons Edit3 = Of("rr", "edit3");
        public static readonly UIcons EnvelopeSmile = Of("rr", "envelope-smile");
        public static readonly UIcons EraserAlt = Of("rr", "eraser-alt");
        public static readonly UIcons Exclamation = Of("rr", "exclamation");
        public static readonly UIcons ExclamationWarning = Of("rr", "exclamation-warning");
        public static readonly UIcons External = Of("rr", "external");
        public static readonly UIcons Eye = Of("rr", "eye");
        public static readonly UIcons EyeCrossed = Of("rr", "eye-crossed");
        public static readonly UIcons Eye_crossed = Of("rr", "eye-crossed");
        public static readonly UIcons FacebookMessenger = Of("rr", "facebook-messenger");
        public static readonly UIcons File = Of("rr", "file");
        public static readonly UIcons FileCirclePlus = Of("rr", "file-circle-plus");
        public static readonly UIcons FileCircleXmark = Of("rr", "file-circle-xmark");
        public static readonly UIcons FileCvsKeyLight = Of("rr", "file-cvs-key-light");
        public static readonly UIcons FileEdit = Of("rr", "file-edit");
        public static readonly UIcons FileImport = Of("rr", "file-import");
        public static readonly UIcons FileMedicalAlt = Of("rr", "file-medical-alt");
        public static readonly UIcons FileSignature = Of("rr", "file-signature");
        public static readonly UIcons FileUpload = Of("rr", "file-upload");
        public static readonly UIcons File_Edit = Of("rr", "file-edit");
        public static readonly UIcons File_csv = Of("rr", "file-csv");
        public static readonly UIcons FilterList = Of("rr", "filter-list");
        public static readonly UIcons Fingerprint = Of("rr", "fingerprint");
        public static readonly UIcons Flask_round_potion = Of("rr", "flask-round-potion");
        public static readonly UIcons FloppyDisk = Of("rr", "floppy-disk");
        public static readonly UIcons Floppy_Disk = Of("rr", "floppy-disk");
        public static readonly UIcons Forward = Of("rr", "forward");
        public static readonly UIcons GemstoneSparkles = Of("rr", "gemstone-sparkles");
        public static readonly UIcons Graph = Of("rr", "graph");
        public static readonly UIcons Hammer = Of("rr", "hammer");
        public static readonly UIcons HeadSideBrain = Of("rr", "head-side-brain");
        public static readonly UIcons HighlightedText = Of("rr", "highlighted-text");
        public static readonly UIcons History = Of("rr", "history");
        public static readonly UIcons Info = Of("rr", "info");
        public static readonly UIcons Key = Of("rr", "key");
        public static readonly UIcons Library = Of("rr", "library");
        public static readonly UIcons Link = Of("rr", "link");
        public static readonly UIcons Linter = Of("rr", "linter");
        public static readonly UIcons LoadDisk = Of("rr", "load-disk");
        public static readonly UIcons Lock = Of("rr", "lock");
        public static readonly UIcons Lock_keyhole = Of("rr", "lock-keyhole");
        public static readonly UIcons Lock_open = Of("rr", "lock-open");
        public static readonly UIcons Logea = Of("rr", "logea");
        public static readonly UIcons LongArrowRight = Of("rr", "long-arrow-right");
        public static readonly UIcons MagicWand = Of("rr", "magic-wand");
        public static readonly UIcons MagicWandSparkles = Of("rr", "magic-wand-sparkles");
        public static readonly UIcons MagnifyingGlassLocation = Of("rr", "magnifying-glass-location");
        public static readonly UIcons Monitoring = Of("rr", "monitoring");
        public static readonly UIcons NodeTree = Of("rr", "node-tree");
        public static readonly UIcons Notebook_scroll = Of("rr", "notebook-scroll");
        public static readonly UIcons PaintBrush = Of("rr", "paint-brush");
        public static readonly UIcons PaperPlaneTop = Of("rr", "paper-plane-top");
        public static readonly UIcons Paste = Of("rr", "paste");
        public static readonly UIcons PauseRegular = Of("rr", "pause-regular");
        public static readonly UIcons Play = Of("rr", "play");
        public static readonly UIcons PlayRegular = Of("rr", "play-regular");
        public static readonly UIcons Plus = Of("rr", "plus");
        public static readonly UIcons PlusCircle = Of("rr", "plus-circle");
        public static readonly UIcons PlusSmall = Of("rr", "plus-small");
        public static readonly UIcons PlusTinyDuotone = Of("rr", "plus-tiny-duotone");
        public static readonly UIcons PressCaps = Of("rr", "press-caps");
        public static readonly UIcons Rank_3 = Of("rr", "rank-3");
        public static readonly UIcons Recycle = Of("rr", "recycle");
        public static readonly UIcons Refresh = Of("rr", "refresh");
        public static readonly UIcons Reload = Of("rr", "reload");
        public static readonly UIcons ReloadFile = Of("rr", "reload-file");
        public static readonly UIcons ReloadRegular = Of("rr", "reload-regular");
        public static readonly UIcons Remove = Of("rr", "remove");
        public static readonly UIcons RemoveSolid = Of("rr", "remove-solid");
        public static readonly UIcons Reset = Of("rr", "reset");
        public static readonly UIcons Restart = Of("rr", "restart");
        public static readonly UIcons RoadSign = Of("rr", "road-sign");
        public static readonly UIcons Rocket = Of("rr", "rocket");
        public static readonly UIcons Rotate_right = Of("rr", "rotate-right");
        public static readonly UIcons RunningSand = Of("rr", "running-sand");
        public static readonly UIcons Save = Of("rr", "save");
        public static readonly UIcons Search = Of("rr", "search");
        public static readonly UIcons SequenceBlankB = Of("rr", "sequence-blank-b");
        public static readonly UIcons Settings = Of("rr", "settings");
        public static readonly UIcons SettingsSliders = Of("rr", "settings-sliders");
        public static readonly UIcons Share = Of("rr", "share");
        public static readonly UIcons ShareSquare = Of("rr", "share-square");
        public static readonly UIcons ShieldCheck = Of("rr", "shield-check");
        public static readonly UIcons SignIn = Of("rr", "sign-in");
        public static readonly UIcons SimpleUpdateArrow = Of("rr", "simple-update-arrow");
        public static readonly UIcons Spellcheck = Of("rr", "spellcheck");
        public static readonly UIcons Spinner = Of("rr", "spinner");
        public static readonly UIcons SquarePen = Of("rr", "square-pen");
        public static readonly UIcons StarSolid = Of("rr", "star-solid");
        public static readonly UIcons SyncAlt = Of("rr", "sync-alt");
        public static readonly UIcons TextFormat = Of("rr", "text-format");
        public static readonly UIcons ThumbDown = Of("rr", "thumb-down");
        public static readonly UIcons ThumbTack = Of("rr", "thumb-tack");
        public static readonly UIcons ThumbUp = Of("rr", "thumb-up");
        public static readonly UIcons ThumbsDown = Of("rr", "thumbs-down");
        public static readonly UIcons ThumbsUp = Of("rr", "thumbs-up");
        public static readonly UIcons Times = Of("rr", "times");
        public static readonly UIcons TransferLight = Of("rr", "transfer-light");
        public static readonly UIcons TransferSolid = Of("rr", "transfer-solid");
        public static readonly UIcons Trash = Of("rr", "trash");
        public static readonly UIcons TrashAlt = Of("rr", "trash-alt");
        public static readonly UIcons TrashCan = Of("rr", "trash-can");
        public static readonly UIcons TrashX = Of("rr", "trash-x");
        public static readonly UIcons Triangle = Of("rr", "triangle");
        public static readonly UIcons TriangleWarning = Of("rr", "triangle-warning");
        public static readonly UIcons Typo = Of("rr", "typo");
        public static readonly UIcons UnlinkAlt = Of("rr", "unlink-alt");
        public static readonly UIcons Upload = Of("rr", "upload");
        public static readonly UIcons UserAdd = Of("rr", "user-add");
        public static readonly UIcons Verified_user = Of("rr", "verified-user");
        public static readonly UIcons View = Of("rr", "view");
        public static readonly UIcons WandMagicSparkles = Of("rr", "wand-magic-sparkles");
        public static readonly UIcons WavingHand = Of("rr", "waving-hand");
        public static readonly UIcons Write = Of("rr", "write");
        public static readonly UIcons XSmallBoxFull = Of("rr", "xsmall-box-full");
        public static readonly UIcons Xmark = Of("rr", "xmark");
        public static readonly UIcons file_download = Of("rr", "file-download");

        public static class Cube
        {
            public static readonly UIcons Plus = Of("rr", "cube-plus");
        }

        public static class Light
        {
            public static readonly UIcons DiskAlt = Of("rl", "disk-alt");
            public static readonly UIcons Plus = Of("rl", "plus");
        }

        public static class Regular
        {
            public static readonly UIcons EditAlt = Of("rr", "edit-alt");
        }

        public static class Solid
        {
            public static readonly UIcons Lock = Of("sr", "lock");
            public static readonly UIcons Trash = Of("sr", "trash");
            public static readonly UIcons Unlock = Of("sr", "unlock");
        }

        public static class Arrow
        {
            public static class Cheveron
            {
                public static readonly UIcons Down = Of("rr", "arrow-cheveron-down");
            }
        }
    }
}
