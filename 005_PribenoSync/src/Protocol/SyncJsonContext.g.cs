#pragma warning disable CS8669
#pragma warning disable CS0162
#pragma warning disable CS1591
#nullable enable annotations
namespace Pribeno.Sync.Protocol
{
    /// <summary>
    /// Source-generated JSON serialization context for sync protocol DTOs.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(GenerationMode = global::System.Text.Json.Serialization.JsonSourceGenerationMode.Default,
        PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pribeno.Sync.Protocol.SyncEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pribeno.Sync.Protocol.HelloPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pribeno.Sync.Protocol.WelcomePayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pribeno.Sync.Protocol.JoinRejectedPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pribeno.Sync.Protocol.ResultSubmitPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pribeno.Sync.Protocol.ResultAcceptedPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pribeno.Sync.Protocol.ResultRejectedPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pribeno.Sync.Protocol.RoleChangedPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pribeno.Sync.Protocol.PairingPublishedPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pribeno.Sync.Protocol.StateUpdatePayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Pribeno.Sync.Protocol.TournamentSnapshotDto))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.15411")]
    internal partial class SyncJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TeamMatchDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "RoundNumber",
                ParameterType = typeof(int),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "MatchNumber",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "HomeTeamId",
                ParameterType = typeof(int),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "AwayTeamId",
                ParameterType = typeof(int),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "HomeMatchPoints",
                ParameterType = typeof(double),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "AwayMatchPoints",
                ParameterType = typeof(double),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "HomeBoardPoints",
                ParameterType = typeof(double),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "AwayBoardPoints",
                ParameterType = typeof(double),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "HomeBerlinerPoints",
                ParameterType = typeof(double),
                Position = 9,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "AwayBerlinerPoints",
                ParameterType = typeof(double),
                Position = 10,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "IsComplete",
                ParameterType = typeof(bool),
                Position = 11,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "MatchType",
                ParameterType = typeof(int),
                Position = 12,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "KoTieBreakCount",
                ParameterType = typeof(int),
                Position = 13,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "HomeTeamAdvanced",
                ParameterType = typeof(bool),
                Position = 14,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Boards",
                ParameterType = typeof(global::System.Collections.Generic.List<global::Pribeno.Sync.Protocol.TeamBoardDto>),
                Position = 15,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pribeno.Sync.Protocol.TeamMemberDto> TeamMemberDto
        {
            get => _TeamMemberDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pribeno.Sync.Protocol.TeamMemberDto>)Options.GetTypeInfo(typeof(global::Pribeno.Sync.Protocol.TeamMemberDto));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pribeno.Sync.Protocol.TeamMemberDto> Create_TeamMemberDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pribeno.Sync.Protocol.TeamMemberDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pribeno.Sync.Protocol.TeamMemberDto> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pribeno.Sync.Protocol.TeamMemberDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Pribeno.Sync.Protocol.TeamMemberDto((int)args[0], (int)args[1]),
                    PropertyMetadataInitializer = _ => TeamMemberDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = TeamMemberDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Pribeno.Sync.Protocol.TeamMemberDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(int), typeof(int), ], modifiers: null),
                    SerializeHandler = TeamMemberDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TeamMemberDtoPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pribeno.Sync.Protocol.TeamMemberDto),
                Converter = null,
                Getter = static obj => ((global::Pribeno.Sync.Protocol.TeamMemberDto)obj).TpId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TpId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pribeno.Sync.Protocol.TeamMemberDto).GetProperty("TpId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Pribeno.Sync.Protocol.TeamMemberDto),
                Converter = null,
                Getter = static obj => ((global::Pribeno.Sync.Protocol.TeamMemberDto)obj).BoardOrder,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BoardOrder",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Pribeno.Sync.Protocol.TeamMemberDto).GetProperty("BoardOrder", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        private void TeamMemberDtoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Pribeno.Sync.Protocol.TeamMemberDto? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_tp_id, value.TpId);
            writer.WriteNumber(PropName_board_order, value.BoardOrder);
            writer.WriteEndObject();
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TeamMemberDtoCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "TpId",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "BoardOrder",
                ParameterType = typeof(int),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pribeno.Sync.Protocol.TournamentDto> TournamentDto
        {
            get => _TournamentDto ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pribeno.Sync.Protocol.TournamentDto>)Options.GetTypeInfo(typeof(global::Pribeno.Sync.Protocol.TournamentDto));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pribeno.Sync.Protocol.TournamentDto> Create_TournamentDto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pribeno.Sync.Protocol.TournamentDto>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pribeno.Sync.Protocol.TournamentDto> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pribeno.Sync.Protocol.TournamentDto>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Pribeno.Sync.Protocol.TournamentDto((string)args[0], (string)args[1], (string)args[2], (string)args[3], (bool)args[4], (int)args[5], (string)args[6], (int)args[7], (int)args[8], (bool)args[9], (global::System.Collections.Generic.List<string>)args[10], (int)args[11], (bool)args[12], (int)args[13]),
                    PropertyMetadataInitializer = _ => TournamentDtoPropInit(options),
                    ConstructorParameterMetadataInitializer = TournamentDtoCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Pribeno.Sync.Protocol.TournamentDto).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(string), typeof(string), typeof(string), typeof(string), typeof(bool), typeof(int), typeof(string), typeof(int), typeof(int), typeof(bool), typeof(global::System.Collections.Generic.List<string>), typeof(int), typeof(bool), typeof(int), ], modifiers: null),
                    SerializeHandler = TournamentDtoSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162
#pragma warning restore CS1591
#pragma warning restore CS8669
#nullable restore
