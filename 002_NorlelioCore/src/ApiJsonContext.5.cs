using System.Text.Json.Serialization;
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Norlelio.Core
{
    internal sealed partial class ApiJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<global::Norlelio.Core.SupportCacheFile> Create_SupportCacheFile(JsonSerializerOptions options)
        {
            // If the options supply a converter for SupportCacheFile at run time, that converter's
            // metadata is returned and the generated contract below is skipped.
            // OriginatingResolver is still set on whichever metadata comes out.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Norlelio.Core.SupportCacheFile>(options, out JsonTypeInfo<global::Norlelio.Core.SupportCacheFile> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Norlelio.Core.SupportCacheFile> objectInfo = new JsonObjectInfoValues<global::Norlelio.Core.SupportCacheFile>()
                {
                    // There is no parameterless creator because both properties are init-only.
                    // When reading, the object is built in one step through the creator below,
                    // with args[0] as Token and args[1] as Chat, in the Position order of
                    // SupportCacheFileCtorParamInit.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Norlelio.Core.SupportCacheFile {  Token = (string)args[0], Chat = (global::Norlelio.Core.SupportPayload)args[1] },
                    PropertyMetadataInitializer = _ => SupportCacheFilePropInit(options),
                    ConstructorParameterMetadataInitializer = SupportCacheFileCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Norlelio.Core.SupportCacheFile).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = SupportCacheFileSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Norlelio.Core.SupportCacheFile>(options, objectInfo);
                // Null leaves number handling to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // Ties the metadata to this context, including metadata that came from a runtime
            // converter.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The array length and the number of entries must match the properties filled in here,
        /// which are Token and Chat.
        /// </summary>
        private static JsonPropertyInfo[] SupportCacheFilePropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[2];

            // The setter throws because Token is init-only. On read, its value reaches the object
            // through constructor parameter 0 instead.
            var info0 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Norlelio.Core.SupportCacheFile),
                Converter = null,
                Getter = static obj => ((global::Norlelio.Core.SupportCacheFile)obj).Token,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Token",
                JsonPropertyName = "token",
                AttributeProviderFactory = static () => typeof(global::Norlelio.Core.SupportCacheFile).GetProperty("Token", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new JsonPropertyInfoValues<global::Norlelio.Core.SupportPayload>()
            {
                // Chat is set the same way, through constructor parameter 1. Its setter throws for
                // the same reason as Token's.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Norlelio.Core.SupportCacheFile),
                Converter = null,
                Getter = static obj => ((global::Norlelio.Core.SupportCacheFile)obj).Chat,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Chat",
                JsonPropertyName = "chat",
                AttributeProviderFactory = static () => typeof(global::Norlelio.Core.SupportCacheFile).GetProperty("Chat", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Norlelio.Core.SupportPayload), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::Norlelio.Core.SupportPayload>(options, info1);

            return properties;
        }

        /// <summary>
        /// This handler writes "token" and then "chat" directly, without consulting the property
        /// metadata above. A renamed or reordered property must be changed in both places, or the
        /// two paths produce different JSON.
        /// </summary>
        private void SupportCacheFileSerializeHandler(Utf8JsonWriter writer, global::Norlelio.Core.SupportCacheFile? value)
        {
            // A null cache file is written as JSON null, not as an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // A null Token is written as "token": null, because WriteString emits a JSON null
            // literal for a null string.
            writer.WriteString(PropName_token, value.Token);
            writer.WritePropertyName(PropName_chat);
            // The chat handler writes JSON null for a null Chat, so the "chat" property is always
            // present in the output.
            SupportPayloadSerializeHandler(writer, value.Chat);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Each Position must equal the index the creator casts from args. Each Name must equal the
        /// C# property name, so that every parameter pairs with its property metadata. Both
        /// parameters are nullable references with no default value.
        /// </summary>
        private static JsonParameterInfoValues[] SupportCacheFileCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Token",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Chat",
                ParameterType = typeof(global::Norlelio.Core.SupportPayload),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
                IsMemberInitializer = true
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Norlelio.Core.SupportMessagePayload> SupportMessagePayload => _SupportMessagePayload ??= (JsonTypeInfo<global::Norlelio.Core.SupportMessagePayload>)Options.GetTypeInfo(typeof(global::Norlelio.Core.SupportMessagePayload))!;

        /// <summary>
        /// The contract for one chat message follows the same pattern as SupportCacheFile. A
        /// converter supplied at run time wins over the generated metadata.
        /// </summary>
        private JsonTypeInfo<global::Norlelio.Core.SupportMessagePayload> Create_SupportMessagePayload(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Norlelio.Core.SupportMessagePayload>(options, out JsonTypeInfo<global::Norlelio.Core.SupportMessagePayload> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Norlelio.Core.SupportMessagePayload> objectInfo = new JsonObjectInfoValues<global::Norlelio.Core.SupportMessagePayload>()
                {
                    // args[0] to args[5] map to Id, Author, Body, CreatedAt, AuthorName and
                    // Attachments. A reorder here or in SupportMessagePayloadCtorParamInit must be
                    // mirrored in the other. Otherwise values land in the wrong property, or the
                    // cast throws, for example when a string sits at index 3 and is cast to
                    // DateTimeOffset.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Norlelio.Core.SupportMessagePayload {  Id = (string)args[0], Author = (string)args[1], Body = (string)args[2], CreatedAt = (global::System.DateTimeOffset)args[3], AuthorName = (string)args[4], Attachments = (global::Norlelio.Core.SupportAttachmentInfoPayload[])args[5] },
                    PropertyMetadataInitializer = _ => SupportMessagePayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = SupportMessagePayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Norlelio.Core.SupportMessagePayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = SupportMessagePayloadSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Norlelio.Core.SupportMessagePayload>(options, objectInfo);
                // Null leaves number handling to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Ties the message metadata to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The six entries are, in index order, id, author, body, createdAt, authorName and
        /// attachments. This is the same order the handler below writes them in.
        /// </summary>
        private static JsonPropertyInfo[] SupportMessagePayloadPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[6];

            // The setter throws because Id is init-only, like every property of this type. Values
            // arrive through the constructor parameters instead.
            var info0 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Norlelio.Core.SupportMessagePayload),
                Converter = null,
                Getter = static obj => ((global::Norlelio.Core.SupportMessagePayload)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = "id",
                AttributeProviderFactory = static () => typeof(global::Norlelio.Core.SupportMessagePayload).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Norlelio.Core.SupportMessagePayload),
                Converter = null,
                Getter = static obj => ((global::Norlelio.Core.SupportMessagePayload)obj).Author,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Author",
                JsonPropertyName = "author",
                AttributeProviderFactory = static () => typeof(global::Norlelio.Core.SupportMessagePayload).GetProperty("Author", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            var info2 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Norlelio.Core.SupportMessagePayload),
                Converter = null,
                Getter = static obj => ((global::Norlelio.Core.SupportMessagePayload)obj).Body,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Body",
                JsonPropertyName = "body",
                AttributeProviderFactory = static () => typeof(global::Norlelio.Core.SupportMessagePayload).GetProperty("Body", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            var info3 = new JsonPropertyInfoValues<global::System.DateTimeOffset>()
            {
                // CreatedAt is a DateTimeOffset value type. Its constructor parameter is marked
                // non-nullable, so a JSON null for createdAt cannot be stored in it.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Norlelio.Core.SupportMessagePayload),
                Converter = null,
                Getter = static obj => ((global::Norlelio.Core.SupportMessagePayload)obj).CreatedAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CreatedAt",
                JsonPropertyName = "createdAt",
                AttributeProviderFactory = static () => typeof(global::Norlelio.Core.SupportMessagePayload).GetProperty("CreatedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info3);

            var info4 = new JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Norlelio.Core.SupportMessagePayload),
                Converter = null,
                Getter = static obj => ((global::Norlelio.Core.SupportMessagePayload)obj).AuthorName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AuthorName",
                JsonPropertyName = "authorName",
                AttributeProviderFactory = static () => typeof(global::Norlelio.Core.SupportMessagePayload).GetProperty("AuthorName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

            var info5 = new JsonPropertyInfoValues<global::Norlelio.Core.SupportAttachmentInfoPayload[]>()
            {
                // Attachments is an array of SupportAttachmentInfoPayload. On write, its elements
                // go through SupportAttachmentInfoPayloadArraySerializeHandler.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Norlelio.Core.SupportMessagePayload),
                Converter = null,
                Getter = static obj => ((global::Norlelio.Core.SupportMessagePayload)obj).Attachments,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Attachments",
                JsonPropertyName = "attachments",
                AttributeProviderFactory = static () => typeof(global::Norlelio.Core.SupportMessagePayload).GetProperty("Attachments", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Norlelio.Core.SupportAttachmentInfoPayload[]), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo<global::Norlelio.Core.SupportAttachmentInfoPayload[]>(options, info5);

            return properties;
        }

        /// <summary>
        /// This handler writes the six properties in a fixed order. A null message becomes JSON
        /// null, and each null string becomes a JSON null value rather than being left out.
        /// </summary>
        private void SupportMessagePayloadSerializeHandler(Utf8JsonWriter writer, global::Norlelio.Core.SupportMessagePayload? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_author, value.Author);
            writer.WriteString(PropName_body, value.Body);
            // The DateTimeOffset is written as an ISO 8601 string that keeps its offset, so the
            // time reads back with the same offset.
            writer.WriteString(PropName_createdAt, value.CreatedAt);
            writer.WriteString(PropName_authorName, value.AuthorName);
            writer.WritePropertyName(PropName_attachments);
            SupportAttachmentInfoPayloadArraySerializeHandler(writer, value.Attachments);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Only CreatedAt has IsNullable set to false, because it is the only value-type parameter
        /// here. Positions 0 to 5 must match the casts in the creator.
        /// </summary>
        private static JsonParameterInfoValues[] SupportMessagePayloadCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Author",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Body",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "CreatedAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "AuthorName",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
                IsMemberInitializer = true
            },
            new JsonParameterInfoValues
            {
                Name = "Attachments",
                ParameterType = typeof(global::Norlelio.Core.SupportAttachmentInfoPayload[]),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
                IsMemberInitializer = true
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Norlelio.Core.SupportMessagePayload[]> SupportMessagePayloadArray => _SupportMessagePayloadArray ??= (JsonTypeInfo<global::Norlelio.Core.SupportMessagePayload[]>)Options.GetTypeInfo(typeof(global::Norlelio.Core.SupportMessagePayload[]))!;

        /// <summary>
        /// The contract for a list of messages. Only the element metadata and a write handler are
        /// supplied.
        /// </summary>
        private JsonTypeInfo<global::Norlelio.Core.SupportMessagePayload[]> Create_SupportMessagePayloadArray(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Norlelio.Core.SupportMessagePayload[]>(options, out JsonTypeInfo<global::Norlelio.Core.SupportMessagePayload[]> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::Norlelio.Core.SupportMessagePayload[]> objectInfo = new JsonCollectionInfoValues<global::Norlelio.Core.SupportMessagePayload[]>()
                {
                    // An array cannot be created empty and then grown, so no object creator is
                    // given.
                    ObjectCreator = null,
                    SerializeHandler = SupportMessagePayloadArraySerializeHandler
                };

                // The element contract comes from SupportMessagePayload, so each element is read
                // with the message rules above.
                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::Norlelio.Core.SupportMessagePayload>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// A null array is written as JSON null, and an empty array as []. Elements keep their
        /// order.
        /// </summary>
        private void SupportMessagePayloadArraySerializeHandler(Utf8JsonWriter writer, global::Norlelio.Core.SupportMessagePayload[]? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                // Each element goes through the message handler, which writes null for a null
                // entry. The output therefore has as many items as the array.
                SupportMessagePayloadSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::Norlelio.Core.SupportPayload> SupportPayload => _SupportPayload ??= (JsonTypeInfo<global::Norlelio.Core.SupportPayload>)Options.GetTypeInfo(typeof(global::Norlelio.Core.SupportPayload))!;

        /// <summary>
        /// The contract for the chat as a whole. A converter supplied at run time replaces the
        /// generated metadata.
        /// </summary>
        private JsonTypeInfo<global::Norlelio.Core.SupportPayload> Create_SupportPayload(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Norlelio.Core.SupportPayload>(options, out JsonTypeInfo<global::Norlelio.Core.SupportPayload> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Norlelio.Core.SupportPayload> objectInfo = new JsonObjectInfoValues<global::Norlelio.Core.SupportPayload>()
                {
                    // Argument order is Greeting, Unread, Status, Messages, Version, Unchanged,
                    // and it must match the positions in SupportPayloadCtorParamInit. Unread is
                    // unboxed as int and Unchanged as bool, so the value at those indices must be
                    // exactly that type, or the cast throws.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Norlelio.Core.SupportPayload {  Greeting = (string)args[0], Unread = (int)args[1], Status = (string)args[2], Messages = (global::Norlelio.Core.SupportMessagePayload[])args[3], Version = (string)args[4], Unchanged = (bool)args[5] },
                    PropertyMetadataInitializer = _ => SupportPayloadPropInit(options),
                    ConstructorParameterMetadataInitializer = SupportPayloadCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Norlelio.Core.SupportPayload).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = SupportPayloadSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Norlelio.Core.SupportPayload>(options, objectInfo);
                // Null leaves number handling, including how Unread is read and written, to the
                // options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Ties the chat metadata to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
