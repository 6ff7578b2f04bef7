using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
#nullable disable
namespace Fenvator.Launcher
{
  [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.3008")]
  [JsonSerializable(typeof (LauncherPreferences))]
  [JsonSerializable(typeof (LauncherSavedSession))]
  internal class PreferencesJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
  {
    private JsonTypeInfo<bool> _Boolean;
    private JsonTypeInfo<HashSet<string>> _HashSetString;
    private JsonTypeInfo<LauncherPreferences> _LauncherPreferences;
    private JsonTypeInfo<LauncherSavedSession> _LauncherSavedSession;
    private JsonTypeInfo<long> _Int64;
    private JsonTypeInfo<string> _String;
    private const BindingFlags InstanceMemberBindingFlags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public;

    private static JsonSerializerOptions s_defaultOptions { get; } = new JsonSerializerOptions();

    public static PreferencesJsonContext Default { get; } = new PreferencesJsonContext(new JsonSerializerOptions(PreferencesJsonContext.s_defaultOptions));

    protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = PreferencesJsonContext.s_defaultOptions;

    public PreferencesJsonContext()
      : base(null)
    {
    }

    public PreferencesJsonContext(JsonSerializerOptions options)
      : base(options)
    {
    }

    public JsonTypeInfo<bool> Boolean
    {
      get => this._Boolean ?? (this._Boolean = (JsonTypeInfo<bool>) this.Options.GetTypeInfo(typeof (bool)));
    }

    private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
    {
      JsonTypeInfo<bool> jsonTypeInfo;
      if (!PreferencesJsonContext.TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out jsonTypeInfo))
      {
        jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
      }
      jsonTypeInfo.OriginatingResolver = this;
      return jsonTypeInfo;
    }

    public JsonTypeInfo<HashSet<string>> HashSetString
    {
      get
      {
        return this._HashSetString ?? (this._HashSetString = (JsonTypeInfo<HashSet<string>>) this.Options.GetTypeInfo(typeof (HashSet<string>)));
      }
    }

    private JsonTypeInfo<HashSet<string>> Create_HashSetString(JsonSerializerOptions options)
    {
      JsonTypeInfo<HashSet<string>> jsonTypeInfo;
      if (!PreferencesJsonContext.TryGetTypeInfoForRuntimeCustomConverter<HashSet<string>>(options, out jsonTypeInfo))
      {
        jsonTypeInfo = JsonMetadataServices.CreateISetInfo<HashSet<string>, string>(options, new JsonCollectionInfoValues<HashSet<string>>()
        {
          ObjectCreator = () => new HashSet<string>(),
          SerializeHandler = new Action<Utf8JsonWriter, HashSet<string>>(this.HashSetStringSerializeHandler)
        });
        jsonTypeInfo.NumberHandling = new JsonNumberHandling?();
      }
      jsonTypeInfo.OriginatingResolver = this;
      return jsonTypeInfo;
    }

    private void HashSetStringSerializeHandler(Utf8JsonWriter writer, HashSet<string> value)
    {
      if (value == null)
      {
        writer.WriteNullValue();
      }
      else
      {
        writer.WriteStartArray();
        foreach (string str in value)
          writer.WriteStringValue(str);
        writer.WriteEndArray();
      }
    }

    public JsonTypeInfo<LauncherPreferences> LauncherPreferences
    {
      get
      {
        return this._LauncherPreferences ?? (this._LauncherPreferences = (JsonTypeInfo<LauncherPreferences>) this.Options.GetTypeInfo(typeof (LauncherPreferences)));
      }
    }

    private JsonTypeInfo<LauncherPreferences> Create_LauncherPreferences(
      JsonSerializerOptions options)
    {
      JsonTypeInfo<LauncherPreferences> jsonTypeInfo;
      if (!PreferencesJsonContext.TryGetTypeInfoForRuntimeCustomConverter<LauncherPreferences>(options, out jsonTypeInfo))
      {
        jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<LauncherPreferences>(options, new JsonObjectInfoValues<LauncherPreferences>()
        {
          ObjectCreator = () => new LauncherPreferences(),
          PropertyMetadataInitializer = _ => PreferencesJsonContext.LauncherPreferencesPropInit(options),
          ConstructorAttributeProviderFactory = () => typeof (LauncherPreferences).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, Array.Empty<Type>(), null),
          SerializeHandler = new Action<Utf8JsonWriter, LauncherPreferences>(this.LauncherPreferencesSerializeHandler)
        });
        jsonTypeInfo.NumberHandling = new JsonNumberHandling?();
      }
      jsonTypeInfo.OriginatingResolver = this;
      return jsonTypeInfo;
    }

    private static JsonPropertyInfo[] LauncherPreferencesPropInit(JsonSerializerOptions options)
    {
      JsonPropertyInfo[] jsonPropertyInfoArray = new JsonPropertyInfo[7];
      JsonPropertyInfoValues<string> jsonPropertyInfoValues1 = new JsonPropertyInfoValues<string>()
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof (LauncherPreferences),
        Converter = null,
        Getter = obj => ((LauncherPreferences) obj).GtaFolder,
        Setter = (obj, value) => ((LauncherPreferences) obj).GtaFolder = value,
        IgnoreCondition = new JsonIgnoreCondition?(),
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = new JsonNumberHandling?(),
        PropertyName = "GtaFolder",
        JsonPropertyName = null,
        AttributeProviderFactory = () => typeof (LauncherPreferences).GetProperty("GtaFolder", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, typeof (string), Array.Empty<Type>(), null)
      };
      jsonPropertyInfoArray[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, jsonPropertyInfoValues1);
      JsonPropertyInfoValues<string> jsonPropertyInfoValues2 = new JsonPropertyInfoValues<string>()
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof (LauncherPreferences),
        Converter = null,
        Getter = obj => ((LauncherPreferences) obj).OpenMpPath,
        Setter = (obj, value) => ((LauncherPreferences) obj).OpenMpPath = value,
        IgnoreCondition = new JsonIgnoreCondition?(),
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = new JsonNumberHandling?(),
        PropertyName = "OpenMpPath",
        JsonPropertyName = null,
        AttributeProviderFactory = () => typeof (LauncherPreferences).GetProperty("OpenMpPath", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, typeof (string), Array.Empty<Type>(), null)
      };
      jsonPropertyInfoArray[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, jsonPropertyInfoValues2);
      JsonPropertyInfoValues<string> jsonPropertyInfoValues3 = new JsonPropertyInfoValues<string>()
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof (LauncherPreferences),
        Converter = null,
        Getter = obj => ((LauncherPreferences) obj).Nickname,
        Setter = (obj, value) => ((LauncherPreferences) obj).Nickname = value,
        IgnoreCondition = new JsonIgnoreCondition?(),
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = new JsonNumberHandling?(),
        PropertyName = "Nickname",
        JsonPropertyName = null,
        AttributeProviderFactory = () => typeof (LauncherPreferences).GetProperty("Nickname", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, typeof (string), Array.Empty<Type>(), null)
      };
      jsonPropertyInfoArray[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, jsonPropertyInfoValues3);
      JsonPropertyInfoValues<string> jsonPropertyInfoValues4 = new JsonPropertyInfoValues<string>()
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof (LauncherPreferences),
        Converter = null,
        Getter = obj => ((LauncherPreferences) obj).RememberedForumName,
        Setter = (obj, value) => ((LauncherPreferences) obj).RememberedForumName = value,
        IgnoreCondition = new JsonIgnoreCondition?(),
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = new JsonNumberHandling?(),
        PropertyName = "RememberedForumName",
        JsonPropertyName = null,
        AttributeProviderFactory = () => typeof (LauncherPreferences).GetProperty("RememberedForumName", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, typeof (string), Array.Empty<Type>(), null)
      };
      jsonPropertyInfoArray[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, jsonPropertyInfoValues4);
      JsonPropertyInfoValues<bool> jsonPropertyInfoValues5 = new JsonPropertyInfoValues<bool>()
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof (LauncherPreferences),
        Converter = null,
        Getter = obj => ((LauncherPreferences) obj).LightAppearance,
        Setter = (obj, value) => ((LauncherPreferences) obj).LightAppearance = value,
        IgnoreCondition = new JsonIgnoreCondition?(),
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = new JsonNumberHandling?(),
        PropertyName = "LightAppearance",
        JsonPropertyName = null,
        AttributeProviderFactory = () => typeof (LauncherPreferences).GetProperty("LightAppearance", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, typeof (bool), Array.Empty<Type>(), null)
      };
      jsonPropertyInfoArray[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, jsonPropertyInfoValues5);
      JsonPropertyInfoValues<HashSet<string>> jsonPropertyInfoValues6 = new JsonPropertyInfoValues<HashSet<string>>()
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof (LauncherPreferences),
        Converter = null,
        Getter = obj => ((LauncherPreferences) obj).LiveOptionalMods,
        Setter = (obj, value) => ((LauncherPreferences) obj).LiveOptionalMods = value,
        IgnoreCondition = new JsonIgnoreCondition?(),
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = new JsonNumberHandling?(),
        PropertyName = "LiveOptionalMods",
        JsonPropertyName = null,
        AttributeProviderFactory = () => typeof (LauncherPreferences).GetProperty("LiveOptionalMods", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, typeof (HashSet<string>), Array.Empty<Type>(), null)
      };
      jsonPropertyInfoArray[5] = JsonMetadataServices.CreatePropertyInfo<HashSet<string>>(options, jsonPropertyInfoValues6);
      jsonPropertyInfoArray[5].IsGetNullable = false;
      jsonPropertyInfoArray[5].IsSetNullable = false;
      JsonPropertyInfoValues<HashSet<string>> jsonPropertyInfoValues7 = new JsonPropertyInfoValues<HashSet<string>>()
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof (LauncherPreferences),
        Converter = null,
        Getter = obj => ((LauncherPreferences) obj).TestOptionalMods,
        Setter = (obj, value) => ((LauncherPreferences) obj).TestOptionalMods = value,
        IgnoreCondition = new JsonIgnoreCondition?(),
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = new JsonNumberHandling?(),
        PropertyName = "TestOptionalMods",
        JsonPropertyName = null,
        AttributeProviderFactory = () => typeof (LauncherPreferences).GetProperty("TestOptionalMods", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, typeof (HashSet<string>), Array.Empty<Type>(), null)
      };
      jsonPropertyInfoArray[6] = JsonMetadataServices.CreatePropertyInfo<HashSet<string>>(options, jsonPropertyInfoValues7);
      jsonPropertyInfoArray[6].IsGetNullable = false;
      jsonPropertyInfoArray[6].IsSetNullable = false;
      return jsonPropertyInfoArray;
    }

    private void LauncherPreferencesSerializeHandler(
      Utf8JsonWriter writer,
      LauncherPreferences value)
    {
      if (value == null)
      {
        writer.WriteNullValue();
      }
      else
      {
        writer.WriteStartObject();
        writer.WriteString(PreferencesJsonContext.PropName_GtaFolder, value.GtaFolder);
        writer.WriteString(PreferencesJsonContext.PropName_OpenMpPath, value.OpenMpPath);
        writer.WriteString(PreferencesJsonContext.PropName_Nickname, value.Nickname);
        writer.WriteString(PreferencesJsonContext.PropName_RememberedForumName, value.RememberedForumName);
        writer.WriteBoolean(PreferencesJsonContext.PropName_LightAppearance, value.LightAppearance);
        writer.WritePropertyName(PreferencesJsonContext.PropName_LiveOptionalMods);
        this.HashSetStringSerializeHandler(writer, value.LiveOptionalMods);
        writer.WritePropertyName(PreferencesJsonContext.PropName_TestOptionalMods);
        this.HashSetStringSerializeHandler(writer, value.TestOptionalMods);
        writer.WriteEndObject();
      }
    }

    public JsonTypeInfo<LauncherSavedSession> LauncherSavedSession
    {
      get
      {
        return this._LauncherSavedSession ?? (this._LauncherSavedSession = (JsonTypeInfo<LauncherSavedSession>) this.Options.GetTypeInfo(typeof (LauncherSavedSession)));
      }
    }

    private JsonTypeInfo<LauncherSavedSession> Create_LauncherSavedSession(
      JsonSerializerOptions options)
    {
      JsonTypeInfo<LauncherSavedSession> jsonTypeInfo;
      if (!PreferencesJsonContext.TryGetTypeInfoForRuntimeCustomConverter<LauncherSavedSession>(options, out jsonTypeInfo))
      {
        jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<LauncherSavedSession>(options, new JsonObjectInfoValues<LauncherSavedSession>()
        {
          ObjectWithParameterizedConstructorCreator = args => new LauncherSavedSession((string) args[0], (long) args[1], (string) args[2], (bool) args[3]),
          PropertyMetadataInitializer = _ => PreferencesJsonContext.LauncherSavedSessionPropInit(options),
          ConstructorParameterMetadataInitializer = new Func<JsonParameterInfoValues[]>(PreferencesJsonContext.LauncherSavedSessionCtorParamInit),
          ConstructorAttributeProviderFactory = () => typeof (LauncherSavedSession).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, new Type[4]
          {
            typeof (string),
            typeof (long),
            typeof (string),
            typeof (bool)
          }, null),
          SerializeHandler = new Action<Utf8JsonWriter, LauncherSavedSession>(this.LauncherSavedSessionSerializeHandler)
        });
        jsonTypeInfo.NumberHandling = new JsonNumberHandling?();
      }
      jsonTypeInfo.OriginatingResolver = this;
      return jsonTypeInfo;
    }

    private static JsonPropertyInfo[] LauncherSavedSessionPropInit(JsonSerializerOptions options)
    {
      JsonPropertyInfo[] jsonPropertyInfoArray = new JsonPropertyInfo[4];
      JsonPropertyInfoValues<string> jsonPropertyInfoValues1 = new JsonPropertyInfoValues<string>()
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof (LauncherSavedSession),
        Converter = null,
        Getter = obj => ((LauncherSavedSession) obj).Token,
        Setter = (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
        IgnoreCondition = new JsonIgnoreCondition?(),
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = new JsonNumberHandling?(),
        PropertyName = "Token",
        JsonPropertyName = null,
        AttributeProviderFactory = () => typeof (LauncherSavedSession).GetProperty("Token", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, typeof (string), Array.Empty<Type>(), null)
      };
      jsonPropertyInfoArray[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, jsonPropertyInfoValues1);
      jsonPropertyInfoArray[0].IsGetNullable = false;
      jsonPropertyInfoArray[0].IsSetNullable = false;
      JsonPropertyInfoValues<long> jsonPropertyInfoValues2 = new JsonPropertyInfoValues<long>()
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof (LauncherSavedSession),
        Converter = null,
        Getter = obj => ((LauncherSavedSession) obj).Expires,
        Setter = (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
        IgnoreCondition = new JsonIgnoreCondition?(),
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = new JsonNumberHandling?(),
        PropertyName = "Expires",
        JsonPropertyName = null,
        AttributeProviderFactory = () => typeof (LauncherSavedSession).GetProperty("Expires", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, typeof (long), Array.Empty<Type>(), null)
      };
      jsonPropertyInfoArray[1] = JsonMetadataServices.CreatePropertyInfo<long>(options, jsonPropertyInfoValues2);
      JsonPropertyInfoValues<string> jsonPropertyInfoValues3 = new JsonPropertyInfoValues<string>()
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof (LauncherSavedSession),
        Converter = null,
        Getter = obj => ((LauncherSavedSession) obj).RefreshToken,
        Setter = (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
        IgnoreCondition = new JsonIgnoreCondition?(),
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = new JsonNumberHandling?(),
        PropertyName = "RefreshToken",
        JsonPropertyName = null,
        AttributeProviderFactory = () => typeof (LauncherSavedSession).GetProperty("RefreshToken", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, typeof (string), Array.Empty<Type>(), null)
      };
      jsonPropertyInfoArray[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, jsonPropertyInfoValues3);
      JsonPropertyInfoValues<bool> jsonPropertyInfoValues4 = new JsonPropertyInfoValues<bool>()
      {
        IsProperty = true,
        IsPublic = true,
        IsVirtual = false,
        DeclaringType = typeof (LauncherSavedSession),
        Converter = null,
        Getter = obj => ((LauncherSavedSession) obj).RevocationPending,
        Setter = (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
        IgnoreCondition = new JsonIgnoreCondition?(),
        HasJsonInclude = false,
        IsExtensionData = false,
        NumberHandling = new JsonNumberHandling?(),
        PropertyName = "RevocationPending",
        JsonPropertyName = null,
        AttributeProviderFactory = () => typeof (LauncherSavedSession).GetProperty("RevocationPending", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public, null, typeof (bool), Array.Empty<Type>(), null)
      };
      jsonPropertyInfoArray[3] = JsonMetadataServices.CreatePropertyInfo<bool>(options, jsonPropertyInfoValues4);
      return jsonPropertyInfoArray;
    }

    private void LauncherSavedSessionSerializeHandler(
      Utf8JsonWriter writer,
      LauncherSavedSession value)
    {
      if (value == null)
      {
        writer.WriteNullValue();
      }
      else
      {
        writer.WriteStartObject();
        writer.WriteString(PreferencesJsonContext.PropName_Token, value.Token);
        writer.WriteNumber(PreferencesJsonContext.PropName_Expires, value.Expires);
        writer.WriteString(PreferencesJsonContext.PropName_RefreshToken, value.RefreshToken);
        writer.WriteBoolean(PreferencesJsonContext.PropName_RevocationPending, value.RevocationPending);
        writer.WriteEndObject();
      }
    }

    private static JsonParameterInfoValues[] LauncherSavedSessionCtorParamInit()
    {
      return new JsonParameterInfoValues[4]
      {
        new JsonParameterInfoValues()
        {
          Name = "Token",
          ParameterType = typeof (string),
          Position = 0,
          HasDefaultValue = false,
          DefaultValue = null,
          IsNullable = false
        },
        new JsonParameterInfoValues()
        {
          Name = "Expires",
          ParameterType = typeof (long),
          Position = 1,
          HasDefaultValue = false,
          DefaultValue = null,
          IsNullable = false
        },
        new JsonParameterInfoValues()
        {
          Name = "RefreshToken",
          ParameterType = typeof (string),
          Position = 2,
          HasDefaultValue = true,
          DefaultValue = null,
          IsNullable = true
        },
        new JsonParameterInfoValues()
        {
          Name = "RevocationPending",
          ParameterType = typeof (bool),
          Position = 3,
          HasDefaultValue = true,
          DefaultValue = false,
          IsNullable = false
        }
      };
    }

    public JsonTypeInfo<long> Int64
    {
      get => this._Int64 ?? (this._Int64 = (JsonTypeInfo<long>) this.Options.GetTypeInfo(typeof (long)));
    }

    private JsonTypeInfo<long> Create_Int64(JsonSerializerOptions options)
    {
      JsonTypeInfo<long> jsonTypeInfo;
      if (!PreferencesJsonContext.TryGetTypeInfoForRuntimeCustomConverter<long>(options, out jsonTypeInfo))
      {
        jsonTypeInfo = JsonMetadataServices.CreateValueInfo<long>(options, JsonMetadataServices.Int64Converter);
      }
      jsonTypeInfo.OriginatingResolver = this;
      return jsonTypeInfo;
    }

    public JsonTypeInfo<string> String
    {
      get => this._String ?? (this._String = (JsonTypeInfo<string>) this.Options.GetTypeInfo(typeof (string)));
    }

    private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
    {
      JsonTypeInfo<string> jsonTypeInfo;
      if (!PreferencesJsonContext.TryGetTypeInfoForRuntimeCustomConverter<string>(options, out jsonTypeInfo))
      {
        jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
      }
      jsonTypeInfo.OriginatingResolver = this;
      return jsonTypeInfo;
    }

    private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(
      JsonSerializerOptions options,
      out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
    {
      JsonConverter runtimeConverterForType = PreferencesJsonContext.GetRuntimeConverterForType(typeof (TJsonMetadataType), options);
      if (runtimeConverterForType != null)
      {
        jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, runtimeConverterForType);
        return true;
      }
      jsonTypeInfo = null;
      return false;
    }

    private static JsonConverter GetRuntimeConverterForType(
      Type type,
      JsonSerializerOptions options)
    {
      for (int index = 0; index < options.Converters.Count; ++index)
      {
        JsonConverter converter = options.Converters[index];
        if (converter != null && converter.CanConvert(type))
          return PreferencesJsonContext.ExpandConverter(type, converter, options, false);
      }
      return null;
    }

    private static JsonConverter ExpandConverter(
      Type type,
      JsonConverter converter,
      JsonSerializerOptions options,
      bool validateCanConvert = true)
    {
      if (validateCanConvert && !converter.CanConvert(type))
        throw new InvalidOperationException($"The converter '{converter.GetType()}' is not compatible with the type '{type}'.");
      if (converter is JsonConverterFactory jsonConverterFactory)
      {
        converter = jsonConverterFactory.CreateConverter(type, options);
        if (converter == null || converter is JsonConverterFactory)
          throw new InvalidOperationException($"The converter '{jsonConverterFactory.GetType()}' cannot return null or a JsonConverterFactory instance.");
      }
      return converter;
    }

    public override JsonTypeInfo GetTypeInfo(Type type)
    {
      JsonTypeInfo typeInfo;
      this.Options.TryGetTypeInfo(type, out typeInfo);
      return typeInfo;
    }

    JsonTypeInfo IJsonTypeInfoResolver.GetTypeInfo(
      Type type,
      JsonSerializerOptions options)
    {
      if (type == typeof (bool))
        return this.Create_Boolean(options);
      if (type == typeof (HashSet<string>))
        return this.Create_HashSetString(options);
      if (type == typeof (LauncherPreferences))
        return this.Create_LauncherPreferences(options);
      if (type == typeof (LauncherSavedSession))
        return this.Create_LauncherSavedSession(options);
      if (type == typeof (long))
        return this.Create_Int64(options);
      return type == typeof (string) ? this.Create_String(options) : null;
    }

    private static JsonEncodedText PropName_GtaFolder { get; } = JsonEncodedText.Encode("GtaFolder");

    private static JsonEncodedText PropName_OpenMpPath { get; } = JsonEncodedText.Encode("OpenMpPath");

    private static JsonEncodedText PropName_Nickname { get; } = JsonEncodedText.Encode("Nickname");

    private static JsonEncodedText PropName_RememberedForumName { get; } = JsonEncodedText.Encode("RememberedForumName");

    private static JsonEncodedText PropName_LightAppearance { get; } = JsonEncodedText.Encode("LightAppearance");

    private static JsonEncodedText PropName_LiveOptionalMods { get; } = JsonEncodedText.Encode("LiveOptionalMods");

    private static JsonEncodedText PropName_TestOptionalMods { get; } = JsonEncodedText.Encode("TestOptionalMods");

    private static JsonEncodedText PropName_Token { get; } = JsonEncodedText.Encode("Token");

    private static JsonEncodedText PropName_Expires { get; } = JsonEncodedText.Encode("Expires");

    private static JsonEncodedText PropName_RefreshToken { get; } = JsonEncodedText.Encode("RefreshToken");

    private static JsonEncodedText PropName_RevocationPending { get; } = JsonEncodedText.Encode("RevocationPending");
  }
}
