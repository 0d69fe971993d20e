/*
 * Defines the data-contract messages for workflow commands: the requests and responses for
 * executing a workflow by button or by ID, getting one workflow's details, and listing workflows
 * page by page, plus the scan and output settings that a workflow's details carry. Enum-typed
 * public properties are not serialized themselves. Each one reads and writes a private DataMember
 * field that holds the wire value, and converts between the two through a static dictionary and
 * the two Utility.Convert overloads. A getter throws InvalidProgramException when its field holds
 * a value missing from its dictionary, including a string field that was never set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WorkflowCommand.Message
{
    /// <summary>
    /// Execute Button Workflow Commandリクエスト
    /// </summary>
    [DataContract]
    public class ExecuteButtonWorkflowRequest
    {
        /// <summary>
        /// デバイスの製品型名
        /// </summary>
        [DataMember(Name = "model_name")]
        public string ModelName { get; set; }

        /// <summary>
        /// デバイスの製品番号
        /// </summary>
        [DataMember(Name = "serial_number")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Workflowを割り当てたボタンの番号
        /// </summary>
        [DataMember(Name = "button_number")]
        public string ButtonNumber { get; set; }
    }

    /// <summary>
    /// Execute Button Workflow Commandレスポンス
    /// </summary>
    [DataContract]
    public class ExecuteButtonWorkflowResponse
    {
    }

    /// <summary>
    /// Execute Workflow Commandリクエスト
    /// </summary>
    [DataContract]
    public class ExecuteWorkflowRequest
    {
        /// <summary>
        /// WorkflowのID
        /// </summary>
        [DataMember(Name = "id")]
        public string ID { get; set; }
    }

    /// <summary>
    /// Execute Workflow Commandレスポンス
    /// </summary>
    [DataContract]
    public class ExecuteWorkflowResponse
    {
    }

    /// <summary>
    /// Get Workflow Detail Commandリクエスト
    /// </summary>
    [DataContract]
    public class GetWorkflowDetailRequest
    {
        /// <summary>
        /// WorkflowのID
        /// </summary>
        [DataMember(Name = "id")]
        public string ID { get; set; }
    }

    /// <summary>
    /// Get Workflow Detail Commandレスポンス
    /// </summary>
    [DataContract]
    public class GetWorkflowDetailResponse : WorkflowInfo
    {
        /// <summary>
        /// Workflowのパラメータ情報
        /// </summary>
        [DataMember(Name = "parameter")]
        public WorkflowParameter Parameter { get; set; }
    }

    /// <summary>
    /// List Workflows Commandリクエスト
    /// </summary>
    [DataContract]
    public class ListWorkflowsRequest
    {
        /// <summary>
        /// Workflowを登録したデバイスの製品型名
        /// </summary>
        [DataMember(Name = "model_name")]
        public string ModelName { get; set; }

        /// <summary>
        /// Workflowを登録したデバイスの製品番号
        /// </summary>
        [DataMember(Name = "serial_number")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// 取得を開始するWorkflowのインデックス
        /// </summary>
        [DataMember(Name = "start_index")]
        public int StartIndex { get; set; }
        
        /// <summary>
        /// 取得するWorkflowの最大数
        /// </summary>
        [DataMember(Name = "count")]
        public int Count { get; set; }

        /// <summary>
        /// ソート順序
        /// </summary>
        [DataMember(Name = "sort_order")]
        string sort_order { get; set; }

        /// <summary>
        /// ソート順序
        /// </summary>
        public SortOrder SortOrder { 
            // Only the private sort_order field is serialized, under the name "sort_order", so
            // this property exists only as a typed view of it.
            get
            {
                // With an explicit string argument, overload resolution picks the value-to-key
                // overload, which scans dict for the matching string. For example "reverse_date"
                // gives SortOrder.ReverseDate. A fresh request has sort_order null, so reading
                // this before setting it throws.
                return Utility.Convert<SortOrder, string>(dict, sort_order);
            }
            set
            {
                // An enum argument selects the key-to-value overload, so SortOrder.Alphabetical
                // stores "alphabetical" into the serialized field.
                sort_order = Utility.Convert<SortOrder, string>(dict, value);
            }
        }

        /// <summary>
        /// Every SortOrder member needs an entry here or the setter throws, and the strings must
        /// stay distinct because the getter returns the first key whose value matches.
        /// </summary>
        internal static readonly Dictionary<SortOrder, string> dict =
            new Dictionary<SortOrder, string>
        {
            { SortOrder.Date, "date" },
            { SortOrder.ReverseDate, "reverse_date" },
            { SortOrder.Alphabetical, "alphabetical" },
            { SortOrder.ReverseAlphabetical, "reverse_alphabetical" },
        };
    }

    /// <summary>
    /// List Workflows Commandレスポンス
    /// </summary>
    [DataContract]
    public class ListWorkflowsResponse
    {
        /// <summary>
        /// Workflowの配列
        /// </summary>
        [DataMember(Name = "workflows")]
        public List<WorkflowInfo> Workflows { get; set; }

        /// <summary>
        /// Workflow一覧の次のページの有無
        /// </summary>
        [DataMember(Name = "next_page")]
        public bool NextPage { get; set; }
    }

    /// <summary>
    /// 解像度
    /// </summary>
    [DataContract]
    public class Resolution
    {
        /// <summary>
        /// 幅
        /// </summary>
        [DataMember(Name = "width")]
        public int Width { get; set; }
        /// <summary>
        /// 高さ
        /// </summary>
        [DataMember(Name = "height")]
        public int Height { get; set; }
    }

    /// <summary>
    /// These names never go on the wire. ScanParameter turns each one into an integer code through
    /// DictDocument, so a new member needs an entry there.
    /// </summary>
    public enum DocumentSize
    {
        AUTO,
        ISO_A3,
        ISO_A4,
        ISO_A5,
        ISO_A6,
        NA_LEDGER,
        NA_LEGAL,
        NA_FOLIO,
        NA_LETTER,
        NA_EXECUTIVE,
        MEXICO_LEGAL,
        INDIA_LEGAL,
        JIS_B4,
        JIS_B5,
        JIS_B6,
        BCARD90X60,
        NA_INDEX5x8,
        NA_PHOTO_2L,
        PHOTO,
        NA_PHOTO_L,
        HAGAKI,
        POSTCARD2,
        LONGPAPER_NARROW,
        LONGPAPER_WIDE,
    }

    /// <summary>
    /// Serialized as the lowercase strings in DictDuplex, such as FLIP_ON_LONG_EDGE as
    /// "flip_on_long_edge".
    /// </summary>
    public enum Duplex
    {
        SIMPLEX,
        FLIP_ON_LONG_EDGE,
        FLIP_ON_SHORT_EDGE,
    }
    
    /// <summary>
    /// COLORTYPE_TRUE_GRAY is sent as "gray" and COLORTYPE_GRAY as "error_diffusion", as set out in
    /// DictColor.
    /// </summary>
    public enum ScanColorType
    {
        COLORTYPE_COLOR,
        COLORTYPE_TRUE_GRAY,
        COLORTYPE_GRAY,
        COLORTYPE_BLACK_AND_WHITE,
        COLORTYPE_AUTO,
    }

    /// <summary>
    /// document_size, duplex and color carry DataMember without a Name, so they are serialized
    /// under their own member names. Resolution is named explicitly.
    /// </summary>
    [DataContract]
    public class ScanParameter
    {
        /// <summary>
        /// 紙のサイズ (スキャンするドキュメントのサイズ)
        /// </summary>
        [DataMember]
        int document_size { get; set; }

        /// <summary>
        /// 紙のサイズ (スキャンするドキュメントのサイズ)
        /// </summary>
        public DocumentSize DocumentSize
        {
            get
            {
                // document_size is an int, so in a fresh instance it is 0, which matches
                // ScanPaperSize.Auto and reads back as DocumentSize.AUTO rather than throwing. An
                // integer with no entry in DictDocument throws.
                return Utility.Convert<DocumentSize, int>(DictDocument, document_size);
            }
            set
            {
                // For example DocumentSize.ISO_A4 stores ScanPaperSize.A4, which is 18, into the
                // serialized field.
                document_size = Utility.Convert<DocumentSize, int>(DictDocument, value);
            }
        }

        /// <summary>
        /// 両面/片面
        /// </summary>
        [DataMember]
        string duplex { get; set; }
        /// <summary>
        /// 両面/片面
        /// </summary>
        public Duplex Duplex
        {
            get
            {
                // duplex is null until set or deserialized, and null matches no entry, so this
                // getter throws in that state.
                return Utility.Convert<Duplex, string>(DictDuplex, duplex);
            }
            set
            {
                duplex = Utility.Convert<Duplex, string>(DictDuplex, value);
            }
        }

        /// <summary>
        ///  色モード (カラー/グレー/モノクロ/自動)
        /// </summary>
        [DataMember]
        string color
        {
            // A plain auto-property backing store, serialized as "color".
            get;
            set;
        }

        /// <summary>
        /// 色モード
        /// </summary>
        public ScanColorType Color
        {
            get
            {
                // Reverse lookup through DictColor, so a received "error_diffusion" reads as
                // COLORTYPE_GRAY and "gray" as COLORTYPE_TRUE_GRAY.
                return Utility.Convert<ScanColorType, string>(DictColor, color);
            }
            set
            {
                color = Utility.Convert<ScanColorType, string>(DictColor, value);
            }
        }

        /// <summary>
        /// スキャン解像度
        /// </summary>
        [DataMember(Name = "resolution")]
        public Resolution Resolution { get; set; }

        /// <summary>
        /// Maps each DocumentSize to the integer code of the same paper in ScanPaperSize. The codes
        /// must stay distinct for the reverse lookup in the getter.
        /// </summary>
        internal static readonly Dictionary<DocumentSize, int> DictDocument =
            new Dictionary<DocumentSize, int>()
        {
            { DocumentSize.AUTO, ScanPaperSize.Auto },
            { DocumentSize.ISO_A3, ScanPaperSize.A3 },
            { DocumentSize.ISO_A4, ScanPaperSize.A4 },
            { DocumentSize.ISO_A5, ScanPaperSize.A5 },
            { DocumentSize.ISO_A6, ScanPaperSize.A6 },
            { DocumentSize.NA_LEDGER, ScanPaperSize.Ledger },
            { DocumentSize.NA_LEGAL, ScanPaperSize.Legal },
            { DocumentSize.NA_FOLIO, ScanPaperSize.Folio },
            { DocumentSize.NA_LETTER, ScanPaperSize.Letter },
            { DocumentSize.NA_EXECUTIVE, ScanPaperSize.Executive },
            { DocumentSize.MEXICO_LEGAL, ScanPaperSize.MexicoLegal },
            { DocumentSize.INDIA_LEGAL, ScanPaperSize.IndiaLegal },
            { DocumentSize.JIS_B4, ScanPaperSize.JISB4 },
            { DocumentSize.JIS_B5, ScanPaperSize.JISB5 },
            { DocumentSize.JIS_B6, ScanPaperSize.JISB6 },
            { DocumentSize.BCARD90X60, ScanPaperSize.BusinessCard },
            { DocumentSize.NA_INDEX5x8, ScanPaperSize.IndexCard },
            { DocumentSize.NA_PHOTO_2L, ScanPaperSize.Photo2L },
            { DocumentSize.PHOTO, ScanPaperSize.Photo },
            { DocumentSize.NA_PHOTO_L, ScanPaperSize.PhotoL },
            { DocumentSize.HAGAKI, ScanPaperSize.Postcard1 },
            { DocumentSize.POSTCARD2, ScanPaperSize.Postcard2 },
            { DocumentSize.LONGPAPER_NARROW, ScanPaperSize.LongPaperNarrow },
            { DocumentSize.LONGPAPER_WIDE, ScanPaperSize.LongPaperWide }
        };

        /// <summary>
        /// Enum-to-wire table for Duplex. It needs an entry per member, with distinct strings.
        /// </summary>
        internal static readonly Dictionary<Duplex, string> DictDuplex =
            new Dictionary<Duplex, string>()
        {
            { Duplex.SIMPLEX, "simplex" },
            { Duplex.FLIP_ON_LONG_EDGE, "flip_on_long_edge" },
            { Duplex.FLIP_ON_SHORT_EDGE, "flip_on_short_edge" },
        };

        /// <summary>
        /// Enum-to-wire table for ScanColorType. Note that the enum names and the strings differ
        /// for the two gray modes.
        /// </summary>
        internal static readonly Dictionary<ScanColorType, string> DictColor =
            new Dictionary<ScanColorType, string>()
        {
            { ScanColorType.COLORTYPE_COLOR, "color" },
            { ScanColorType.COLORTYPE_TRUE_GRAY, "gray" },
            { ScanColorType.COLORTYPE_GRAY, "error_diffusion" },
            { ScanColorType.COLORTYPE_BLACK_AND_WHITE, "monochrome" },
            { ScanColorType.COLORTYPE_AUTO, "auto" },
        };

        /// <summary>
        /// 紙のサイズ (スキャンするドキュメントのサイズ)
        /// </summary>
        private static class ScanPaperSize
        {
            /// <summary>
            /// 自動認識であることを示します。
            /// </summary>
            public static readonly int Auto = 0;
            /// <summary>
            /// ISO A3を表します。
            /// </summary>
            public static readonly int A3 = 17;
            /// <summary>
            /// ISO A4を表します。
            /// </summary>
            public static readonly int A4 = 18;
            /// <summary>
            /// ISO A5を表します。
            /// </summary>
            public static readonly int A5 = 19;
            /// <summary>
            /// ISO A6を表します。
            /// </summary>
            public static readonly int A6 = 20;
            /// <summary>
            /// NA Ledgerを表します。
            /// </summary>
            public static readonly int Ledger = 33;
            /// <summary>
            /// NA Legalを表します。
            /// </summary>
            public static readonly int Legal = 34;
            /// <summary>
            /// NA Folioを表します。
            /// </summary>
            public static readonly int Folio = 35;
            /// <summary>
            /// NA Letterを表します。
            /// </summary>
            public static readonly int Letter = 36;
            /// <summary>
            /// NA Executiveを表します。
            /// </summary>
            public static readonly int Executive = 37;
            /// <summary>
            /// Mexico Legalを表します。
            /// </summary>
            public static readonly int MexicoLegal = 38;
            /// <summary>
            /// India Legalを表します。
            /// </summary>
            public static readonly int IndiaLegal = 39;
            /// <summary>
            /// JIS B4を表します。
            /// </summary>
            public static readonly int JISB4 = 49;
            /// <summary>
            /// JIS B5を表します。
            /// </summary>
            public static readonly int JISB5 = 50;
            /// <summary>
            /// JIS B6を表します。
            /// </summary>
            public static readonly int JISB6 = 51;
            /// <summary>
            /// Business Cardを表します。
            /// </summary>
            public static readonly int BusinessCard = 65;
            /// <summary>
            /// Index Cardを表します。
            /// </summary>
            public static readonly int IndexCard = 81;
            /// <summary>
            /// Photo 2Lを表します。
            /// </summary>
            public static readonly int Photo2L = 82;
            /// <summary>
            /// Photoを表します。
            /// </summary>
            public static readonly int Photo = 83;
            /// <summary>
            /// Photo Lを表します。
            /// </summary>
            public static readonly int PhotoL = 84;
            /// <summary>
            /// Postcard 1を表します。
            /// </summary>
            public static readonly int Postcard1 = 97;
            /// <summary>
            /// Postcard 2を表します。
            /// </summary>
            public static readonly int Postcard2 = 98;
            /// <summary>
            /// LongPaper(Narrow)を表します。
            /// </summary>
            public static readonly int LongPaperNarrow = 113;
            /// <summary>
            /// LongPaper(Wide)を表します。
            /// </summary>
            public static readonly int LongPaperWide = 114;
        }

    }

    /// <summary>
    /// Holds the two lookups that every enum-backed property uses. The first goes from wire value
    /// to enum key and the second from enum key to wire value.
    /// </summary>
    public class Utility
    {
        /// <summary>
        /// Reverse lookup by value. Callers pass explicit type arguments, and the argument's type
        /// decides between this overload and the one below, so T and S must differ.
        /// </summary>
        public static T Convert<T, S>(Dictionary<T, S> dict, S val)
        {
            // A linear scan in the dictionary's enumeration order, so cost grows with the table
            // size and the first matching entry wins if values repeat.
            foreach (var p in dict)
            {
                // object.Equals handles a null val without throwing. Null simply matches no
                // non-null value and falls through to the exception.
                if (object.Equals(val, p.Value))
                {
                    return p.Key;
                }
            }
            // Reached for null or any value absent from the table, such as an unexpected string
            // received from the other side.
            throw new InvalidProgramException();
        }
        /// <summary>
        /// Forward lookup by key, used by the setters to produce the serialized value.
        /// </summary>
        public static S Convert<T, S>(Dictionary<T, S> dict, T val)
        {
            // ContainsKey throws ArgumentNullException for a null key. Enum keys can't be null,
            // but an enum value cast from an unmapped integer fails the check.
            if (dict.ContainsKey(val))
            {
                return dict[val];
            }
            // Reached when an enum member has no entry in the table passed in.
            throw new InvalidProgramException();
        }
    }

    /// <summary>
    /// Workflowの情報
    /// </summary>
    [DataContract]
    public class WorkflowInfo
    {
        /// <summary>
        /// ID
        /// </summary>
        [DataMember(Name = "id")]
        public string ID { get; set; }
        /// <summary>
        /// Workflow名
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }
        /// <summary>
        /// Workflowの説明
        /// </summary>
        [DataMember(Name = "description")]
        public string Description { get; set; }
        /// <summary>
        /// Workflowの日時
        /// </summary>
        [DataMember(Name = "date")]
        public string Date { get; set; }
        /// <summary>
        /// ユーザー名
        /// </summary>
        [DataMember(Name = "user")]
        public string User { get; set; }
    }

    /// <summary>
    /// Workflowのパラメータ情報
    /// </summary>
    [DataContract]
    public class WorkflowParameter
    {
        /// <summary>
        /// Workflowのスキャナーのパラメーター
        /// </summary>
        [DataMember(Name = "scan_parameter")]
        public ScanParameter ScanParameter { get; set; }
        /// <summary>
        /// 出力ファイルタイプ
        /// </summary>
        [DataMember(Name = "output_file_type")]
        string output_file_type { get; set; }

        /// <summary>
        /// 出力ファイルタイプ
        /// </summary>
        public FileType OutputFileType
        {
            get
            {
                // Reverse lookup through DictFile. A null or unrecognized output_file_type string
                // throws, for example in a fresh instance before the setter runs.
                return Utility.Convert<FileType, string>(DictFile, output_file_type);
            }
            set
            {
                // For example FileType.TXT stores "text", not "txt", in the field serialized as
                // "output_file_type".
                output_file_type = Utility.Convert<FileType, string>(DictFile, value);
            }
        }

        /// <summary>
        /// 複数ページのファイルを生成するのか
        /// </summary>
        [DataMember(Name = "multi_page_file")]
        public bool MultiPageFile { get; set; }

        /// <summary>
        /// Enum-to-wire table for FileType. Each member needs an entry and distinct strings, or the
        /// property's setter or getter throws.
        /// </summary>
        internal static readonly Dictionary<FileType, string> DictFile =
            new Dictionary<FileType, string>()
        {
            { FileType.PDF, "pdf" },
            { FileType.PDFA, "pdfa" },
            { FileType.TIFF, "tiff" },
            { FileType.JPEG, "jpeg" },
            { FileType.PNG, "png" },
            { FileType.BMP, "bmp" },
            { FileType.TXT, "text" },
            { FileType.RTF, "rtf" }
        };
    }

    /// <summary>
    /// Serialized only through WorkflowParameter.DictFile, where TXT becomes "text" and the others
    /// become their lowercase names.
    /// </summary>
    public enum FileType
    {
        PDF,
        PDFA,
        TIFF,
        JPEG,
        PNG,
        BMP,
        TXT,
        RTF
    }

    /// <summary>
    /// Serialized only through ListWorkflowsRequest.dict, as "date", "reverse_date", "alphabetical"
    /// or "reverse_alphabetical".
    /// </summary>
    public enum SortOrder
    {
        Date,
        ReverseDate,
        Alphabetical,
        ReverseAlphabetical,
    }

}
