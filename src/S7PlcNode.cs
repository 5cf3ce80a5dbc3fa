/*
 * Describes one addressable PLC value (area, data block, offset, type name) along with its latest
 * runtime Value, and raises PropertyChanged through SetProperty whenever a property actually
 * changes. Title drives a feedback key of the form "{Title}.feedback". That key is seeded when the
 * title is first set, recomputed when the key is set blank, and restored after deserialization.
 * Write outcomes reach subscribers only through the internal RaiseWriteSucceeded and
 * RaiseWriteFailed methods. Equality covers the configuration fields but not Value or Items.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace SolleRa.S7;

[Serializable]
public class S7PlcNode : INotifyPropertyChanged, ICloneable, IEquatable<S7PlcNode>
{
    private string _areaType = "DB";
    private int _bitLength = 255;
    private bool _enabled = true;
    private string _feedbackNodeKey = string.Empty;
    private string _offset = string.Empty;
    private string _title = string.Empty;
    private string _type = string.Empty;
    private int _db;
    private string? _description;
    private int _endAddress;
    private List<string>? _items;
    private bool _needFeedback;
    private int _startAddress;
    private object? _value;

    /// <summary>
    /// 区域类型, 目前支持DB,I,Q,M
    /// </summary>
    public string AreaType
    {
        get => _areaType;
        set => SetProperty(ref _areaType, value);
    }

    /// <summary>
    /// Runtime value only: it is not serialized and is not part of Equals or GetHashCode.
    /// </summary>
    [JsonIgnore]
    public object? Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }

    public string Type
    {
        get => _type;
        set => SetProperty(ref _type, value);
    }

    public int Db
    {
        get => _db;
        set => SetProperty(ref _db, value);
    }

    /// <summary>
    /// Newtonsoft.Json throws during deserialization when Offset is absent from the JSON.
    /// </summary>
    [JsonRequired]
    public string Offset
    {
        get => _offset;
        set => SetProperty(ref _offset, value);
    }

    public int BitLength
    {
        get => _bitLength;
        set => SetProperty(ref _bitLength, value);
    }

    public string? Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public string Title
    {
        get => _title;
        set
        {
            // The seeding below runs even when the title is unchanged and writes the field
            // directly, so no PropertyChanged fires for FeedbackNodeKey. Example: Title "Pump" on
            // a new node stores "Pump.feedback". A later Title "Valve" keeps "Pump.feedback"
            // because the field is no longer blank.
            SetProperty(ref _title, value);
            if (string.IsNullOrWhiteSpace(_feedbackNodeKey))
            {
                _feedbackNodeKey = $"{value}.feedback";
            }
        }
    }

    public bool NeedFeedback
    {
        get => _needFeedback;
        set => SetProperty(ref _needFeedback, value);
    }

    public string FeedbackNodeKey
    {
        get
        {
            // Nodes without NeedFeedback report an empty key even when one is stored.
            if (!NeedFeedback)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(_feedbackNodeKey))
            {
                return _feedbackNodeKey;
            }

            if (!string.IsNullOrWhiteSpace(Title))
            {
                return $"{Title}.feedback";
            }

            return string.Empty;
        }
        // A blank value is replaced by the title-derived key, so the key can only end up empty
        // while Title is blank too.
        set => SetProperty(ref _feedbackNodeKey,
            string.IsNullOrWhiteSpace(value)
                ? (string.IsNullOrWhiteSpace(Title) ? string.Empty : $"{Title}.feedback")
                : value
        );
    }

    public bool Enabled
    {
        get => _enabled;
        set => SetProperty(ref _enabled, value);
    }

    public List<string>? Items
    {
        get => _items;
        set => SetProperty(ref _items, value);
    }

    public int StartAddress
    {
        get => _startAddress;
        set => SetProperty(ref _startAddress, value);
    }

    public int EndAddress
    {
        get => _endAddress;
        set => SetProperty(ref _endAddress, value);
    }

    // 事件定义
    public event PropertyChangedEventHandler? PropertyChanged;
    public event WriteSuccessHandler? WriteSucceeded;
    public event WriteFailedHandler? WriteFailed;

    /// <summary>
    /// 触发写成功事件
    /// </summary>
    internal void RaiseWriteSucceeded(object? writtenValue)
    {
        WriteSucceeded?.Invoke(this, writtenValue);
    }

    /// <summary>
    /// 触发写失败事件
    /// </summary>
    internal void RaiseWriteFailed(object? attemptedValue, Exception exception)
    {
        WriteFailed?.Invoke(this, attemptedValue, exception);
    }

    public Type? GetNodeDataType()
    {
        // A null Type returns null. An empty Type, the default, reaches ConvertTiaTypeToTypes and
        // throws ArgumentException. An unknown name returns typeof(object).
        return TypeHelper.ConvertTiaTypeToCSharpType(Type);
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string? propertyName = null)
    {
        // Uses the default comparer for T, so for Items the list reference is compared, not its
        // contents. An unchanged value raises no event and returns false.
        if (EqualityComparer<T>.Default.Equals(backingStore, value))
        {
            return false;
        }

        backingStore = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// 复制
    /// </summary>
    /// <returns></returns>
    public object Clone()
    {
        // Shallow copy: the clone shares the Items list and Value object, and its events keep the
        // original's subscribers.
        return MemberwiseClone();
    }

    /// <summary>
    /// 对比
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    public bool Equals(S7PlcNode? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // Compares backing fields, so the stored feedback key counts even when NeedFeedback is
        // false and the getter would return empty.
        return _type == other._type &&
               _db == other._db &&
               _offset == other._offset &&
               _bitLength == other._bitLength &&
               _description == other._description &&
               _title == other._title &&
               _needFeedback == other._needFeedback &&
               _feedbackNodeKey == other._feedbackNodeKey &&
               _enabled == other._enabled &&
               _startAddress == other._startAddress &&
               _endAddress == other._endAddress &&
               _areaType == other._areaType;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as S7PlcNode);
    }

    public override int GetHashCode()
    {
#pragma warning disable CA1865
        // Fields are grouped because HashCode.Combine takes at most eight values. A null
        // description or feedback key hashes the same as an empty string.
        return HashCode.Combine(
            HashCode.Combine(_type, _db, _offset, _bitLength),
            HashCode.Combine(_description ?? string.Empty, _title, _needFeedback),
            HashCode.Combine(_feedbackNodeKey ?? string.Empty, _enabled),
            HashCode.Combine(_startAddress, _endAddress),
            HashCode.Combine(_areaType)
        );
#pragma warning restore CA1865
    }

    public static S7PlcNode Create(string title, string type, int db, string offset)
    {
        // AreaType keeps its default "DB".
        return new S7PlcNode
        {
            Title = title,
            Type = type,
            Db = db,
            Offset = offset
        };
    }

    public bool Validate()
    {
        // Area names are matched case-sensitively, so "db" fails validation.
        string[] allowAreaTypes = ["DB", "I", "Q", "M"];

        // 1. 验证区域类型是否合法
        if (!allowAreaTypes.Contains(AreaType))
        {
            return false;
        }

        // 2. 验证必填字段
        if (string.IsNullOrWhiteSpace(Title) ||
            string.IsNullOrWhiteSpace(Type) ||
            string.IsNullOrWhiteSpace(Offset))
        {
            return false;
        }

        return true;
    }

    [OnSerializing]
    internal void OnSerializingMethod(StreamingContext context)
    {
    }

    [OnDeserialized]
    internal void OnDeserializedMethod(StreamingContext context)
    {
        // Fills the key when the JSON stored none, so a deserialized node gets the same derived
        // key as one built in code.
        if (string.IsNullOrWhiteSpace(_feedbackNodeKey) && !string.IsNullOrWhiteSpace(Title))
        {
            _feedbackNodeKey = $"{Title}.feedback";
        }
    }

    public static S7PlcNode CreateINode(string title, string offset)
    {
        // The input, output and marker factories always create bool nodes and leave Db at 0.
        return new S7PlcNode
        {
            Title = title,
            Type = "bool",
            AreaType = "I",
            Offset = offset
        };
    }

    public static S7PlcNode CreateQNode(string title, string offset)
    {
        return new S7PlcNode
        {
            Title = title,
            Type = "bool",
            AreaType = "Q",
            Offset = offset
        };
    }

    public static S7PlcNode CreateMNode(string title, string offset)
    {
        return new S7PlcNode
        {
            Title = title,
            Type = "bool",
            AreaType = "M",
            Offset = offset
        };
    }

    public static S7PlcNode CreateDBNode(string title, string type, int db, string offset)
    {
        return new S7PlcNode
        {
            Title = title,
            Type = type,
            AreaType = "DB",
            Db = db,
            Offset = offset
        };
    }
}
