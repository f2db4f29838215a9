#nullable disable annotations
#nullable enable warnings
#pragma warning disable CS9113

namespace Norlelio.Core
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(JsonSerializerDefaults.Web)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Norlelio.Core.TokenPayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Norlelio.Core.LoginClaimPayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Norlelio.Core.PayLinkPayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Norlelio.Core.CabinetLinkPayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Norlelio.Core.SupportPayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Norlelio.Core.SupportCacheFile))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Norlelio.Core.SupportMessagePayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Norlelio.Core.SupportAttachmentInfoPayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Norlelio.Core.SupportPostPayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Norlelio.Core.SupportAttachmentPayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Norlelio.Core.StatePayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Norlelio.Core.BypassRangesPayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Norlelio.Core.BypassPreferencePayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Norlelio.Core.BypassCacheFile))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Norlelio.Core.WhoAmIPayload))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Norlelio.Core.NodePayload))]
    internal sealed partial class ApiJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<bool>? _Boolean;
        private JsonTypeInfo<global::System.Nullable<bool>>? _NullableBoolean;
        private JsonTypeInfo<global::Norlelio.Core.BypassCacheFile>? _BypassCacheFile;
        private JsonTypeInfo<global::Norlelio.Core.BypassPreferencePayload>? _BypassPreferencePayload;
        private JsonTypeInfo<global::Norlelio.Core.BypassRangesPayload>? _BypassRangesPayload;
        private JsonTypeInfo<global::Norlelio.Core.CabinetLinkPayload>? _CabinetLinkPayload;
        private JsonTypeInfo<global::Norlelio.Core.LoginClaimPayload>? _LoginClaimPayload;
        private JsonTypeInfo<global::Norlelio.Core.NodePayload>? _NodePayload;
        private JsonTypeInfo<global::Norlelio.Core.NodePayload[]>? _NodePayloadArray;
        private JsonTypeInfo<global::Norlelio.Core.PayLinkPayload>? _PayLinkPayload;
        private JsonTypeInfo<global::Norlelio.Core.StatePayload>? _StatePayload;
        private JsonTypeInfo<global::Norlelio.Core.SupportAttachmentInfoPayload>? _SupportAttachmentInfoPayload;
        private JsonTypeInfo<global::Norlelio.Core.SupportAttachmentInfoPayload[]>? _SupportAttachmentInfoPayloadArray;
        private JsonTypeInfo<global::Norlelio.Core.SupportAttachmentPayload>? _SupportAttachmentPayload;
        private JsonTypeInfo<global::Norlelio.Core.SupportAttachmentPayload[]>? _SupportAttachmentPayloadArray;
        private JsonTypeInfo<global::Norlelio.Core.SupportCacheFile>? _SupportCacheFile;
        private JsonTypeInfo<global::Norlelio.Core.SupportMessagePayload>? _SupportMessagePayload;
        private JsonTypeInfo<global::Norlelio.Core.SupportMessagePayload[]>? _SupportMessagePayloadArray;
        private JsonTypeInfo<global::Norlelio.Core.SupportPayload>? _SupportPayload;
        private JsonTypeInfo<global::Norlelio.Core.SupportPostPayload>? _SupportPostPayload;
        private JsonTypeInfo<global::Norlelio.Core.TokenPayload>? _TokenPayload;
        private JsonTypeInfo<global::Norlelio.Core.WhoAmIPayload>? _WhoAmIPayload;
        private JsonTypeInfo<global::System.DateTimeOffset>? _DateTimeOffset;
        private JsonTypeInfo<global::System.Nullable<global::System.DateTimeOffset>>? _NullableDateTimeOffset;
        private JsonTypeInfo<int>? _Int32;
        private JsonTypeInfo<long>? _Int64;
        private JsonTypeInfo<string?>? _String;
        private JsonTypeInfo<string?[]?>? _StringArray;

        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance |
                global::System.Reflection.BindingFlags.Public |
                global::System.Reflection.BindingFlags.NonPublic;

        public JsonTypeInfo<bool> Boolean
        {
            get => _Boolean ??= (JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        }

        private JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<bool?> NullableBoolean
        {
            get => _NullableBoolean ??= (JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));
        }

        private JsonTypeInfo<bool?> Create_NullableBoolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out JsonTypeInfo<bool?> jsonTypeInfo))
            {
                JsonConverter<bool?> converter = (JsonConverter<bool?>)JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::Norlelio.Core.BypassCacheFile> BypassCacheFile
        {
            get => _BypassCacheFile ??= (JsonTypeInfo<global::Norlelio.Core.BypassCacheFile>)Options.GetTypeInfo(typeof(global::Norlelio.Core.BypassCacheFile));
        }

        private JsonTypeInfo<global::Norlelio.Core.BypassCacheFile> Create_BypassCacheFile(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Norlelio.Core.BypassCacheFile>(options, out JsonTypeInfo<global::Norlelio.Core.BypassCacheFile> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Norlelio.Core.BypassCacheFile>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Norlelio.Core.BypassCacheFile() { Token = (string?)args[0], Hash = (string?)args[1], Ranges = (string?[])args[2] },
                    PropertyMetadataInitializer = _ => BypassCacheFilePropInit(options),
                    ConstructorParameterMetadataInitializer = BypassCacheFileCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Norlelio.Core.BypassCacheFile).GetConstructor(InstanceMemberBindingFlags, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = BypassCacheFileSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Norlelio.Core.BypassCacheFile>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] BypassCacheFilePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Norlelio.Core.BypassCacheFile),
                Converter = null,
                Getter = static obj => ((global::Norlelio.Core.BypassCacheFile)obj).Token,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Token",
                JsonPropertyName = "token",
                AttributeProviderFactory = static () => typeof(global::Norlelio.Core.BypassCacheFile).GetProperty("Token", InstanceMemberBindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);

            var info1 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Norlelio.Core.BypassCacheFile),
                Converter = null,
                Getter = static obj => ((global::Norlelio.Core.BypassCacheFile)obj).Hash,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Hash",
                JsonPropertyName = "hash",
                AttributeProviderFactory = static () => typeof(global::Norlelio.Core.BypassCacheFile).GetProperty("Hash", InstanceMemberBindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info1);

            var info2 = new JsonPropertyInfoValues<string?[]?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Norlelio.Core.BypassCacheFile),
                Converter = null,
                Getter = static obj => ((global::Norlelio.Core.BypassCacheFile)obj).Ranges,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Ranges",
                JsonPropertyName = "ranges",
                AttributeProviderFactory = static () => typeof(global::Norlelio.Core.BypassCacheFile).GetProperty("Ranges", InstanceMemberBindingFlags, null, typeof(string[]), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string?[]?>(options, info2);

            return properties;
        }

        private void BypassCacheFileSerializeHandler(Utf8JsonWriter writer, global::Norlelio.Core.BypassCacheFile? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_token, value.Token);
            writer.WriteString(PropName_hash, value.Hash);
            writer.WritePropertyName(PropName_ranges);
            StringArraySerializeHandler(writer, value.Ranges);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] BypassCacheFileCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Token",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Hash",
                ParameterType = typeof(string),
                Position = 1,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Ranges",
                ParameterType = typeof(string[]),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            }
        };
        public JsonTypeInfo<global::Norlelio.Core.BypassPreferencePayload> BypassPreferencePayload
        {
            get => _BypassPreferencePayload ??= (JsonTypeInfo<global::Norlelio.Core.BypassPreferencePayload>)Options.GetTypeInfo(typeof(global::Norlelio.Core.BypassPreferencePayload));
        }

        private JsonTypeInfo<global::Norlelio.Core.BypassPreferencePayload> Create_BypassPreferencePayload(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Norlelio.Core.BypassPreferencePayload>(options, out JsonTypeInfo<global::Norlelio.Core.BypassPreferencePayload> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Norlelio.Core.BypassPreferencePayload>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Norlelio.Core.BypassPreferencePayload() { IsEnabled = (bool)args[0] },
                    PropertyMetadataInitializer = _ => BypassPreferencePayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = BypassPreferencePayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Norlelio.Core.BypassPreferencePayload).GetConstructor(InstanceMemberBindingFlags, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = BypassPreferencePayloadSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Norlelio.Core.BypassPreferencePayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] BypassPreferencePayloadPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[1];

            var info0 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Norlelio.Core.BypassPreferencePayload),
                Converter = null,
                Getter = static obj => ((global::Norlelio.Core.BypassPreferencePayload)obj).IsEnabled,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsEnabled",
                JsonPropertyName = "isEnabled",
                AttributeProviderFactory = static () => typeof(global::Norlelio.Core.BypassPreferencePayload).GetProperty("IsEnabled", InstanceMemberBindingFlags, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info0);

            return properties;
        }

        private void BypassPreferencePayloadSerializeHandler(Utf8JsonWriter writer, global::Norlelio.Core.BypassPreferencePayload? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteBoolean(PropName_isEnabled, value.IsEnabled);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] BypassPreferencePayloadCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "IsEnabled",
                ParameterType = typeof(bool),
                Position = 0,
                IsNullable = false,
                IsMemberInitializer = true,
            }
        };
        public JsonTypeInfo<global::Norlelio.Core.BypassRangesPayload> BypassRangesPayload
        {
            get => _BypassRangesPayload ??= (JsonTypeInfo<global::Norlelio.Core.BypassRangesPayload>)Options.GetTypeInfo(typeof(global::Norlelio.Core.BypassRangesPayload));
        }

        private JsonTypeInfo<global::Norlelio.Core.BypassRangesPayload> Create_BypassRangesPayload(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Norlelio.Core.BypassRangesPayload>(options, out JsonTypeInfo<global::Norlelio.Core.BypassRangesPayload> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Norlelio.Core.BypassRangesPayload>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Norlelio.Core.BypassRangesPayload() { Hash = (string?)args[0], Unchanged = (bool)args[1], Ranges = (string?[])args[2] },
                    PropertyMetadataInitializer = _ => BypassRangesPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = BypassRangesPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Norlelio.Core.BypassRangesPayload).GetConstructor(InstanceMemberBindingFlags, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = BypassRangesPayloadSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Norlelio.Core.BypassRangesPayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] BypassRangesPayloadPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Norlelio.Core.BypassRangesPayload),
                Converter = null,
                Getter = static obj => ((global::Norlelio.Core.BypassRangesPayload)obj).Hash,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Hash",
                JsonPropertyName = "hash",
                AttributeProviderFactory = static () => typeof(global::Norlelio.Core.BypassRangesPayload).GetProperty("Hash", InstanceMemberBindingFlags, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info0);

            var info1 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Norlelio.Core.BypassRangesPayload),
                Converter = null,
                Getter = static obj => ((global::Norlelio.Core.BypassRangesPayload)obj).Unchanged,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Unchanged",
                JsonPropertyName = "unchanged",
                AttributeProviderFactory = static () => typeof(global::Norlelio.Core.BypassRangesPayload).GetProperty("Unchanged", InstanceMemberBindingFlags, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            var info2 = new JsonPropertyInfoValues<string?[]?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Norlelio.Core.BypassRangesPayload),
                Converter = null,
                Getter = static obj => ((global::Norlelio.Core.BypassRangesPayload)obj).Ranges,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Ranges",
                JsonPropertyName = "ranges",
                AttributeProviderFactory = static () => typeof(global::Norlelio.Core.BypassRangesPayload).GetProperty("Ranges", InstanceMemberBindingFlags, null, typeof(string[]), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string?[]?>(options, info2);

            return properties;
        }

        private void BypassRangesPayloadSerializeHandler(Utf8JsonWriter writer, global::Norlelio.Core.BypassRangesPayload? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_hash, value.Hash);
            writer.WriteBoolean(PropName_unchanged, value.Unchanged);
            writer.WritePropertyName(PropName_ranges);
            StringArraySerializeHandler(writer, value.Ranges);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] BypassRangesPayloadCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Hash",
                ParameterType = typeof(string),
                Position = 0,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Unchanged",
                ParameterType = typeof(bool),
                Position = 1,
                IsNullable = false,
                IsMemberInitializer = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Ranges",
                ParameterType = typeof(string[]),
                Position = 2,
                IsNullable = true,
                IsMemberInitializer = true,
            }
        };
        public JsonTypeInfo<global::Norlelio.Core.CabinetLinkPayload> CabinetLinkPayload
        {
            get => _CabinetLinkPayload ??= (JsonTypeInfo<global::Norlelio.Core.CabinetLinkPayload>)Options.GetTypeInfo(typeof(global::Norlelio.Core.CabinetLinkPayload));
        }
    }
}
#pragma warning restore CS9113
#nullable restore
