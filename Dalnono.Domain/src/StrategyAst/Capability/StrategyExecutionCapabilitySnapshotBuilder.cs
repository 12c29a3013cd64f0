/*
 * Builds a fixed table of what each strategy feature supports across the custom DSL, the AST
 * evaluator, the strategy text stages and the visual editing surfaces, and can serialize it as
 * JSON. Build first derives the indicator entries from the legacy capability lists and three local
 * name sets. It then runs fixture strategies through the compatibility analyzer and throws if any
 * verdict differs from the expected one. Only after every check passes does it assemble the
 * snapshot from hard-coded tables and sorted legacy lists. Small private factories fill the
 * repeated capability records, and BuildJson serializes the result of Build with the shared
 * options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Dalnono.Domain.StrategyAst.Capability;

/// <summary>
/// Composes the freshly-generated <see cref="StrategyExecutionCapabilitySnapshot"/>
/// for every indicator, condition, operator, price field, direction, rule shape,
/// position-sizing mode and risk rule, together with the evaluator modes and their
/// runtime execution environments (Backtest / Live / Replay).
///
/// <para>
/// Before the snapshot is returned, a set of fixture strategies is run through
/// <see cref="StrategyExecutionCompatibilityAnalyzer.Analyze"/> via
/// <see cref="RequireCompatible"/> and <see cref="RequireIncompatible"/>, so the
/// snapshot cannot publish a capability surface that contradicts the analyzer.
/// </para>
/// </summary>
public static class StrategyExecutionCapabilitySnapshotBuilder
{
    /// <summary>
    /// JSON serializer options used by <see cref="BuildJson"/>. Naming policy is
    /// <c>camelCase</c>, output is indented, enums are written as strings through the
    /// shared <see cref="StringEnumFactoryConverter"/>, and
    /// <c>UnsafeRelaxedJsonEscaping</c> keeps text free of unicode re-escaping.
    /// </summary>
    public static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new StringEnumFactoryConverter() }
    };

    /// <summary>
    /// Builds the snapshot from <see cref="LegacyStrategyExecutionCapabilities"/>
    /// plus the hard-coded operator / indicator surface. Every fixture verdict is
    /// asserted against <see cref="StrategyExecutionCompatibilityAnalyzer.Analyze"/>
    /// before the snapshot is returned.
    /// </summary>
    public static StrategyExecutionCapabilitySnapshot Build()
    {
        // Sorting by numeric enum value fixes indicator order to the enum's values rather than the
        // order the legacy list yields, so repeated builds produce identical output.
        var allIndicatorKinds = LegacyStrategyExecutionCapabilities.AllIndicatorKinds
            .OrderBy(k => (int)k)
            .ToList();
        // Membership in this set alone decides each indicator's CustomDsl value; any kind absent
        // from it is reported as unsupported.
        var supported = LegacyStrategyExecutionCapabilities.SupportedIndicators;
        _ = LegacyStrategyExecutionCapabilities.UnsupportedIndicators;

        // Only these three names get SemanticAccepted true, and the same flag also drives
        // CompletionVisible and PatchSupported below. Every other indicator reports false for all
        // three, even one that is creatable visually such as Macd.
        var semanticAccepted = new HashSet<string>(StringComparer.Ordinal)
        {
            "MovingAverage",
            "ExponentialMovingAverage",
            "RelativeStrengthIndex"
        };

        // Visual surfaces: names whose visual definition is creatable, and names that
        // are only read back (visual creation / editing stays unavailable).
        var visualCreatable = new HashSet<string>(StringComparer.Ordinal)
        {
            "MovingAverage",
            "ExponentialMovingAverage",
            "RelativeStrengthIndex",
            "Macd",
            "AverageTrueRange",
            "AverageTrueRangePercent",
            "AverageDirectionalIndex",
            "BollingerBands",
            "Kdj",
            "Volume",
            "VolumeMovingAverage",
            "VolumeRatio",
            "Highest",
            "Lowest",
            "Return",
            "Change"
        };
        // A name here reports readOnly only when it is absent from visualCreatable, because the
        // creatable check runs first; a name in neither set is hidden.
        var visualReadOnly = new HashSet<string>(StringComparer.Ordinal)
        {
            "Supertrend",
            "ParabolicSar",
            "WeightedMovingAverage",
            "CommodityChannelIndex",
            "OnBalanceVolume",
            "MoneyFlowIndex",
            "WilliamsR",
            "Ichimoku",
            "StochRsi",
            "Kama",
            "Vwap"
        };

        // Projects each kind into one IndicatorCapability. The id is compared against the name
        // sets with ordinal, case-sensitive matching.
        var indicators = allIndicatorKinds
            .Select(kind =>
            {
                // The id is the enum member's name, so renaming a member changes the id. The
                // string sets above must be updated to match, because a name missing from them
                // falls back to semantic rejection and hidden visuals.
                var id = kind.ToString();
                var custom = supported.Contains(kind) ? "supported" : "unsupported";
                // Every indicator kind is reported as supported by the AST evaluator regardless of
                // the custom DSL result, so a custom-DSL-unsupported kind still shows ast
                // supported.
                var ast = "supported";
                var accepted = semanticAccepted.Contains(id);
                // One visual value fills CanRead, CanCreate, CanEdit and CanPatch alike. For
                // example, Supertrend yields readOnly on all four, and a kind in neither set
                // yields hidden on all four.
                var visual = visualCreatable.Contains(id) ? "supported"
                           : (visualReadOnly.Contains(id) ? "readOnly" : "hidden");
                // Parser recognition, formatting and projection are claimed for every kind; only
                // the flags tied to semantic acceptance vary between indicators.
                return new IndicatorCapability
                {
                    Id = id,
                    CustomDsl = custom,
                    Ast = ast,
                    StrategyText = new StrategyTextCapability
                    {
                        ParserRecognized = true,
                        SemanticAccepted = accepted,
                        CompletionVisible = accepted,
                        FormatterSupported = true,
                        ProjectionSupported = true,
                        // PatchSupported follows SemanticAccepted so the snapshot does not
                        // promise a Patch surface for names the semantic binder rejects.
                        PatchSupported = accepted
                    },
                    Visual = new VisualIndicatorCapability
                    {
                        CanRead = visual,
                        CanCreate = visual,
                        CanEdit = visual,
                        CanPatch = visual
                    }
                };
            })
            .ToList();

        // A kind repeated in the list, or two kinds whose names render the same, collapse in the
        // distinct count. For example, five kinds yielding four distinct ids make 4 differ from 5,
        // and the build stops here before any fixture runs.
        if (indicators.Select(i => i.Id).Distinct(StringComparer.Ordinal).Count() != allIndicatorKinds.Count)
        {
            // Throwing here keeps a snapshot with ambiguous indicator ids from ever being returned
            // or serialized.
            throw new InvalidOperationException("Snapshot builder produced duplicate indicator ids; the IndicatorKind enum changed underneath us.");
        }

        // Positive fixtures: a GreaterThan comparison and a Near comparison with a
        // zero tolerance. Negative fixtures: Between without an upper bound, Near
        // without a tolerance, and Near with a negative tolerance.
        RequireCompatible(BuildComparison("GreaterThan"));
        // Passing with a tolerance of exactly 0 backs the NonNegativeToleranceRequired contract
        // published for Near below: zero is an accepted boundary value.
        RequireCompatible(BuildComparison("Near", tolerance: 0m));
        // BuildComparison never sets an upper bound, so this Between fixture always lacks one; it
        // is the check behind the supportedWithUpper value for Between.
        RequireIncompatible(BuildComparison("Between"));
        // Tolerance defaults to null here, so this Near condition carries no tolerance at all.
        RequireIncompatible(BuildComparison("Near"));
        // Because -0.5 is just below the 0 accepted above, the two fixtures pin the tolerance
        // boundary at zero from both sides.
        RequireIncompatible(BuildComparison("Near", tolerance: -0.5m));

        // Multiple entry rules, multiple actions per rule and explicit action
        // quantities are rejected by the analyzer.
        RequireIncompatible(BuildMultipleOpenRules());
        // These verdicts are for the custom DSL evaluator only. They match the customDsl
        // unsupported entries for multipleEntryRules and singleRuleMultipleActions in RuleShape;
        // the ast supported entries for those shapes are not checked by any fixture.
        RequireIncompatible(BuildSingleRuleMultipleActions());
        // The Open action carries Quantity 0.01. A non-null quantity is the case under test, and
        // it backs the actionQuantity entry in RuleShape.
        RequireIncompatible(BuildNonNullQuantity());

        // An unknown RiskRuleAst member is unconditionally Incompatible.
        RequireIncompatible(BuildUnknownRiskRule());

        // money_management.v1 sizing remains fail-closed.
        RequireIncompatible(BuildMoneyManagementV1());

        // Reaching this point means every fixture passed, because any failure has already thrown
        // InvalidOperationException. Between and Near use the Operator overload with separate
        // backtest and legacy stage tuples; every other operator reuses one tuple for all three
        // text profiles. Legacy-derived lists are sorted, outputs and money management keys
        // ignoring case and risk rule names ordinally, so the JSON stays stable. Price fields
        // beyond Open, High, Low and Close are readOnly visually and unsupported in both
        // evaluators.
        var snapshot = new StrategyExecutionCapabilitySnapshot
        {
            ContractVersion = StrategyExecutionCapabilitySnapshot.CurrentContractVersion,
            StrategyAstSchemaVersions = new[] { 1, 2 },
            // Evaluator modes (AST layer is supported; Custom DSL is the default).
            EvaluatorModes = new List<EvaluatorModeCapability>
            {
                new()
                {
                    // Both evaluator modes claim support in all three environments; they differ
                    // only in DefaultEvaluatorMode, which is true for CustomDsl alone.
                    Id = "Ast",
                    Supported = true,
                    DefaultEvaluatorMode = false,
                    Environments = new EvaluatorModeEnvironments
                    {
                        Backtest = "supported",
                        Live = "supported",
                        Replay = "supported"
                    }
                },
                new()
                {
                    Id = "CustomDsl",
                    Supported = true,
                    DefaultEvaluatorMode = true,
                    Environments = new EvaluatorModeEnvironments
                    {
                        Backtest = "supported",
                        Live = "supported",
                        Replay = "supported"
                    }
                }
            },
            Conditions = new List<ConditionCapability>
            {
                Condition("comparison", "supported", "supported"),
                Condition("cross", "supported", "supported"),
                Condition("groupAnd", "supported", "supported"),
                Condition("groupOr", "unsupported", "supported"),
                Condition("groupNot", "unsupported", "supported"),
                Condition("event", "unsupported", "supported"),
                Condition("occurrence", "unsupported", "supported"),
                Condition("stateValue", "unsupported", "environmentDependent")
            },
            Operators = new List<OperatorCapability>
            {
                // ----- Simple comparison -----
                Operator("GreaterThan", OperatorKind.SimpleComparison, OperatorParameterContract.None,
                    "supported", "supported",
                    operatorStages: (true, true, true, true, true, true),
                    visualCanvas: VisualSurface(canRead: "supported", canCreate: "supported", canEditExisting: "hidden"),
                    visualActiveRuleEditor: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "supported"),
                    visualReadonlySummary: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "hidden"),
                    persistenceAtomicAstPatch: "supported"),
                Operator("GreaterThanOrEqual", OperatorKind.SimpleComparison, OperatorParameterContract.None,
                    "supported", "supported",
                    operatorStages: (true, true, true, true, true, true),
                    visualCanvas: VisualSurface(canRead: "supported", canCreate: "supported", canEditExisting: "hidden"),
                    visualActiveRuleEditor: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "supported"),
                    visualReadonlySummary: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "hidden"),
                    persistenceAtomicAstPatch: "supported"),
                Operator("LessThan", OperatorKind.SimpleComparison, OperatorParameterContract.None,
                    "supported", "supported",
                    operatorStages: (true, true, true, true, true, true),
                    visualCanvas: VisualSurface(canRead: "supported", canCreate: "supported", canEditExisting: "hidden"),
                    visualActiveRuleEditor: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "supported"),
                    visualReadonlySummary: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "hidden"),
                    persistenceAtomicAstPatch: "supported"),
                Operator("LessThanOrEqual", OperatorKind.SimpleComparison, OperatorParameterContract.None,
                    "supported", "supported",
                    operatorStages: (true, true, true, true, true, true),
                    visualCanvas: VisualSurface(canRead: "supported", canCreate: "supported", canEditExisting: "hidden"),
                    visualActiveRuleEditor: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "supported"),
                    visualReadonlySummary: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "hidden"),
                    persistenceAtomicAstPatch: "supported"),
                Operator("Equal", OperatorKind.SimpleComparison, OperatorParameterContract.None,
                    "supported", "supported",
                    operatorStages: (true, true, true, true, true, true),
                    visualCanvas: VisualSurface(canRead: "supported", canCreate: "supported", canEditExisting: "hidden"),
                    visualActiveRuleEditor: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "supported"),
                    visualReadonlySummary: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "hidden"),
                    persistenceAtomicAstPatch: "supported"),
                Operator("NotEqual", OperatorKind.SimpleComparison, OperatorParameterContract.None,
                    "supported", "supported",
                    operatorStages: (true, true, true, true, true, true),
                    visualCanvas: VisualSurface(canRead: "supported", canCreate: "supported", canEditExisting: "hidden"),
                    visualActiveRuleEditor: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "supported"),
                    visualReadonlySummary: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "hidden"),
                    persistenceAtomicAstPatch: "supported"),

                // ----- Parameterized comparison (requires an upper bound or a tolerance) -----
                Operator("Between", OperatorKind.ParameterizedComparison, OperatorParameterContract.UpperRequired,
                    "supportedWithUpper", "supported",
                    operatorStages: (true, true, true, true, true, true),
                    operatorStagesBacktest: (true, true, true, true, true, true),
                    operatorStagesLegacy: (true, true, true, true, true, true),
                    visualCanvas: VisualSurface(canRead: "supported", canCreate: "supported", canEditExisting: "hidden"),
                    visualActiveRuleEditor: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "supported"),
                    visualReadonlySummary: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "hidden"),
                    persistenceAtomicAstPatch: "supported"),
                Operator("Near", OperatorKind.ParameterizedComparison, OperatorParameterContract.NonNegativeToleranceRequired,
                    "supportedWithNonNegativeTolerance", "supported",
                    operatorStages: (true, true, true, true, true, true),
                    operatorStagesBacktest: (true, true, true, true, true, true),
                    operatorStagesLegacy: (true, true, true, true, true, true),
                    visualCanvas: VisualSurface(canRead: "supported", canCreate: "supported", canEditExisting: "hidden"),
                    visualActiveRuleEditor: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "supported"),
                    visualReadonlySummary: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "hidden"),
                    persistenceAtomicAstPatch: "supported"),

                // ----- Cross direction -----
                Operator("GoldenCross", OperatorKind.CrossDirection, OperatorParameterContract.Direction,
                    "supported", "supported",
                    operatorStages: (true, true, true, true, true, true),
                    visualCanvas: VisualSurface(canRead: "supported", canCreate: "supported", canEditExisting: "hidden"),
                    visualActiveRuleEditor: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "supported"),
                    visualReadonlySummary: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "hidden"),
                    persistenceAtomicAstPatch: "supported"),
                Operator("DeathCross", OperatorKind.CrossDirection, OperatorParameterContract.Direction,
                    "supported", "supported",
                    operatorStages: (true, true, true, true, true, true),
                    visualCanvas: VisualSurface(canRead: "supported", canCreate: "supported", canEditExisting: "hidden"),
                    visualActiveRuleEditor: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "supported"),
                    visualReadonlySummary: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "hidden"),
                    persistenceAtomicAstPatch: "supported"),

                // ----- Logical group -----
                Operator("And", OperatorKind.LogicalGroup, OperatorParameterContract.None,
                    "supported", "supported",
                    operatorStages: (true, true, true, true, true, true),
                    visualCanvas: VisualSurface(canRead: "supported", canCreate: "supported", canEditExisting: "hidden"),
                    visualActiveRuleEditor: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "supported"),
                    visualReadonlySummary: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "hidden"),
                    persistenceAtomicAstPatch: "supported"),
                Operator("Or", OperatorKind.LogicalGroup, OperatorParameterContract.None,
                    "supported", "supported",
                    operatorStages: (true, true, true, true, true, true),
                    visualCanvas: VisualSurface(canRead: "supported", canCreate: "supported", canEditExisting: "hidden"),
                    visualActiveRuleEditor: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "supported"),
                    visualReadonlySummary: VisualSurface(canRead: "supported", canCreate: "hidden", canEditExisting: "hidden"),
                    persistenceAtomicAstPatch: "supported")
            },
            IndicatorOutputs = LegacyStrategyExecutionCapabilities.SupportedOutputs
                .OrderBy(o => o, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            Indicators = indicators,
            PriceFields = new List<PriceFieldCapability>
            {
                PriceField("Open", activeEnum: true),
                PriceField("High", activeEnum: true),
                PriceField("Low", activeEnum: true),
                PriceField("Close", activeEnum: true),
                PriceField("HL2", activeEnum: false),
                PriceField("HLC3", activeEnum: false),
                PriceField("OHLC4", activeEnum: false),
                PriceField("HLCC4", activeEnum: false)
            },
            Directions = new List<DirectionCapability>
            {
                new() { Id = "longOnly", CustomDsl = "supported", Ast = "supported", VisualCreate = true },
                new() { Id = "shortOnly", CustomDsl = "supported", Ast = "supported", VisualCreate = true },
                new() { Id = "longShort", CustomDsl = "readOnlyLegacy", Ast = "supported", VisualCreate = false }
            },
            RuleShape = new List<RuleShapeCapability>
            {
                RuleShape("multipleEntryRules", customDsl: "unsupported", ast: "supported"),
                RuleShape("multipleExitRules", customDsl: "unsupported", ast: "supported"),
                RuleShape("singleRuleMultipleActions", customDsl: "unsupported", ast: "supported"),
                RuleShape("actionQuantity", customDsl: "unsupported", ast: "unsupported"),
                RuleShape("missingCondition", customDsl: "unsupported", ast: "unsupported"),
                RuleShape("emptyGroup", customDsl: "unsupported", ast: "unsupported"),
                RuleShape("invalidNot", customDsl: "unsupported", ast: "unsupported")
            },
            // money_management.v1 is fail-closed Incompatible.
            PositionSizing = new List<PositionSizingCapability>
            {
                PositionSizing("defaultEmpty", customDsl: "supported", ast: "supported"),
                PositionSizing("moneyManagementV1", customDsl: "unsupported", ast: "unsupported")
            },
            RiskRules = LegacyStrategyExecutionCapabilities.SupportedRiskRuleTypeNames
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList(),
            UnknownRiskRule = "unsupported",
            MoneyManagementV1Keys = LegacyStrategyExecutionCapabilities.MoneyManagementV1Keys
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
                .ToList()
        };

        // Each call builds a fresh snapshot and has rerun every fixture to get here.
        return snapshot;
    }

    /// <summary>
    /// Calls Build on every invocation, so serializing also reruns all fixture checks and can throw
    /// the same InvalidOperationException.
    /// </summary>
    public static string BuildJson() => JsonSerializer.Serialize(Build(), SerializerOptions);

    /// <summary>
    /// Copies its three strings verbatim with no validation; the status values written in Build are
    /// published exactly as spelled.
    /// </summary>
    private static ConditionCapability Condition(string id, string customDsl, string ast) => new()
    {
        Id = id,
        CustomDsl = customDsl,
        Ast = ast
    };

    /// <summary>
    /// Overload for operators whose three text profiles match. The single stage tuple is expanded
    /// into StrategyDefinition, BacktestExecution and LegacyMigrationPreview. Calls that omit
    /// operatorStagesBacktest and operatorStagesLegacy bind to this overload.
    /// </summary>
    private static OperatorCapability Operator(
        string id,
        OperatorKind kind,
        OperatorParameterContract parameterContract,
        string customDsl,
        string ast,
        (bool ParserRecognized, bool SemanticAccepted, bool CompletionVisible, bool FormatterSupported, bool ProjectionSupported, bool PatchSupported) operatorStages,
        VisualOperatorSurfaceCapability visualCanvas,
        VisualOperatorSurfaceCapability visualActiveRuleEditor,
        VisualOperatorSurfaceCapability visualReadonlySummary,
        string persistenceAtomicAstPatch)
    {
        // Stages runs three times, so each profile gets its own OperatorStrategyTextCapability
        // object rather than one shared instance.
        return new OperatorCapability
        {
            Id = id,
            Kind = kind,
            ParameterContract = parameterContract,
            CustomDsl = customDsl,
            Ast = ast,
            StrategyText = new OperatorStrategyTextProfiles
            {
                StrategyDefinition = Stages(operatorStages),
                BacktestExecution = Stages(operatorStages),
                LegacyMigrationPreview = Stages(operatorStages)
            },
            Visual = new OperatorVisualCapability
            {
                Surfaces = new OperatorVisualSurfaces
                {
                    Canvas = visualCanvas,
                    ActiveRuleEditor = visualActiveRuleEditor,
                    ReadonlySummary = visualReadonlySummary
                },
                Persistence = new OperatorVisualPersistence
                {
                    AtomicAstPatch = persistenceAtomicAstPatch
                }
            }
        };
    }

    /// <summary>
    /// Overload used by Between and Near. It takes a separate stage tuple per profile, so backtest
    /// or legacy preview support can differ from the definition profile; the tuples passed in Build
    /// are all true.
    /// </summary>
    private static OperatorCapability Operator(
        string id,
        OperatorKind kind,
        OperatorParameterContract parameterContract,
        string customDsl,
        string ast,
        (bool ParserRecognized, bool SemanticAccepted, bool CompletionVisible, bool FormatterSupported, bool ProjectionSupported, bool PatchSupported) operatorStages,
        (bool ParserRecognized, bool SemanticAccepted, bool CompletionVisible, bool FormatterSupported, bool ProjectionSupported, bool PatchSupported) operatorStagesBacktest,
        (bool ParserRecognized, bool SemanticAccepted, bool CompletionVisible, bool FormatterSupported, bool ProjectionSupported, bool PatchSupported) operatorStagesLegacy,
        VisualOperatorSurfaceCapability visualCanvas,
        VisualOperatorSurfaceCapability visualActiveRuleEditor,
        VisualOperatorSurfaceCapability visualReadonlySummary,
        string persistenceAtomicAstPatch)
    {
        // Apart from where the stages come from, this builds the same shape as the single-tuple
        // overload, so both overloads must be edited together if OperatorCapability gains a field.
        return new OperatorCapability
        {
            Id = id,
            Kind = kind,
            ParameterContract = parameterContract,
            CustomDsl = customDsl,
            Ast = ast,
            StrategyText = new OperatorStrategyTextProfiles
            {
                StrategyDefinition = Stages(operatorStages),
                BacktestExecution = Stages(operatorStagesBacktest),
                LegacyMigrationPreview = Stages(operatorStagesLegacy)
            },
            Visual = new OperatorVisualCapability
            {
                Surfaces = new OperatorVisualSurfaces
                {
                    Canvas = visualCanvas,
                    ActiveRuleEditor = visualActiveRuleEditor,
                    ReadonlySummary = visualReadonlySummary
                },
                Persistence = new OperatorVisualPersistence
                {
                    AtomicAstPatch = persistenceAtomicAstPatch
                }
            }
        };
    }

    /// <summary>
    /// Copies the six tuple elements one to one into the capability record. The tuple literals in
    /// Build are positional, so their order must be ParserRecognized, SemanticAccepted,
    /// CompletionVisible, FormatterSupported, ProjectionSupported, PatchSupported.
    /// </summary>
    private static OperatorStrategyTextCapability Stages(
        (bool ParserRecognized, bool SemanticAccepted, bool CompletionVisible, bool FormatterSupported, bool ProjectionSupported, bool PatchSupported) s)
        => new()
        {
            ParserRecognized = s.ParserRecognized,
            SemanticAccepted = s.SemanticAccepted,
            CompletionVisible = s.CompletionVisible,
            FormatterSupported = s.FormatterSupported,
            ProjectionSupported = s.ProjectionSupported,
            PatchSupported = s.PatchSupported
        };

    /// <summary>
    /// Operators have a single edit flag, CanEditExisting. Build passes hidden for it on the canvas
    /// and the readonly summary, and hidden for CanCreate on the active rule editor.
    /// </summary>
    private static VisualOperatorSurfaceCapability VisualSurface(string canRead, string canCreate, string canEditExisting) => new()
    {
        CanRead = canRead,
        CanCreate = canCreate,
        CanEditExisting = canEditExisting
    };

    /// <summary>
    /// Rule shape statuses are copied as given; the custom DSL and AST columns are set
    /// independently per shape.
    /// </summary>
    private static RuleShapeCapability RuleShape(string id, string customDsl, string ast) => new()
    {
        Id = id,
        CustomDsl = customDsl,
        Ast = ast
    };

    /// <summary>
    /// Sizing statuses are copied as given, with one status for each evaluator.
    /// </summary>
    private static PositionSizingCapability PositionSizing(string id, string customDsl, string ast) => new()
    {
        Id = id,
        CustomDsl = customDsl,
        Ast = ast
    };

    /// <summary>
    /// One flag sets all four statuses. For example, HL2 with activeEnum false yields unsupported
    /// in the custom DSL and AST but readOnly visually, while Close yields supported everywhere.
    /// </summary>
    private static PriceFieldCapability PriceField(string id, bool activeEnum) => new()
    {
        Id = id,
        ActiveEnum = activeEnum,
        CustomDsl = activeEnum ? "supported" : "unsupported",
        Ast = activeEnum ? "supported" : "unsupported",
        Visual = activeEnum ? "supported" : "readOnly"
    };

    /// <summary>
    /// Each call returns the same two-rule long-only strategy, varying only the entry operator and
    /// tolerance, so each verdict isolates that operator's parameter contract.
    /// </summary>
    private static StrategyAst BuildComparison(string op, decimal? tolerance = null)
    {
        // Fixture in the list shape: an entry rule with the comparison under test
        // and a plain exit rule.
        return new StrategyAst
        {
            Name = "fixture-comparison",
            Direction = "longOnly",
            Rules = new List<RuleAst>
            {
                new()
                {
                    // The entry compares Close against 100, and Tolerance is copied as given, so a
                    // null argument leaves the condition without one. No upper bound is set for
                    // any operator. The exit rule, Close below 90 closing the long, stays fixed.
                    Id = "entry",
                    Condition = new ComparisonConditionAst
                    {
                        Left = new PriceFieldAst { Field = PriceFieldKind.Close },
                        Operator = ParseComparisonOperator(op),
                        Right = tolerance is null ? new LiteralValueAst { Value = 100m } : new LiteralValueAst { Value = 100m },
                        Tolerance = tolerance
                    },
                    Actions = new List<ActionAst>
                    {
                        new TradeActionAst { ActionType = TradeActionType.Open, Side = PositionSide.Long }
                    }
                },
                new()
                {
                    Id = "exit",
                    Condition = new ComparisonConditionAst
                    {
                        Left = new PriceFieldAst { Field = PriceFieldKind.Close },
                        Operator = ComparisonOperator.LessThan,
                        Right = new LiteralValueAst { Value = 90m }
                    },
                    Actions = new List<ActionAst>
                    {
                        new TradeActionAst { ActionType = TradeActionType.Close, Side = PositionSide.Long }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Maps the operator string used by the fixture builders onto the typed
    /// <see cref="ComparisonOperator"/> enum that
    /// <see cref="ComparisonConditionAst.Operator"/> consumes. The
    /// <c>BuildComparison</c> call sites pass one of
    /// <c>GreaterThan</c>, <c>LessThan</c>, <c>Between</c>, or <c>Near</c>;
    /// any other string fails with <see cref="ArgumentException"/>.
    /// </summary>
    private static ComparisonOperator ParseComparisonOperator(string op) => op switch
    {
        "GreaterThan" => ComparisonOperator.GreaterThan,
        "LessThan" => ComparisonOperator.LessThan,
        "Between" => ComparisonOperator.Between,
        "Near" => ComparisonOperator.Near,
        _ => throw new ArgumentException($"Unsupported comparison operator {op}", nameof(op))
    };

    /// <summary>
    /// Two entry rules both open a long position, at Close above 100 and above 200, with no exit
    /// rule; this is the multipleEntryRules shape.
    /// </summary>
    private static StrategyAst BuildMultipleOpenRules()
    {
        return new StrategyAst
        {
            Name = "fixture-multi-open",
            Direction = "longOnly",
            Rules = new List<RuleAst>
            {
                new()
                {
                    // The two rules differ only in id and threshold, so the repeated Open rule is
                    // the variable under test.
                    Id = "entry1",
                    Condition = new ComparisonConditionAst { Left = new PriceFieldAst { Field = PriceFieldKind.Close }, Operator = ComparisonOperator.GreaterThan, Right = new LiteralValueAst { Value = 100m } },
                    Actions = new List<ActionAst> { new TradeActionAst { ActionType = TradeActionType.Open, Side = PositionSide.Long } }
                },
                new()
                {
                    Id = "entry2",
                    Condition = new ComparisonConditionAst { Left = new PriceFieldAst { Field = PriceFieldKind.Close }, Operator = ComparisonOperator.GreaterThan, Right = new LiteralValueAst { Value = 200m } },
                    Actions = new List<ActionAst> { new TradeActionAst { ActionType = TradeActionType.Open, Side = PositionSide.Long } }
                }
            }
        };
    }

    /// <summary>
    /// Builds one rule whose action list holds both Open and Close for the long side.
    /// </summary>
    private static StrategyAst BuildSingleRuleMultipleActions()
    {
        return new StrategyAst
        {
            Name = "fixture-multi-action",
            Direction = "longOnly",
            Rules = new List<RuleAst>
            {
                new()
                {
                    Id = "entry",
                    Condition = new ComparisonConditionAst { Left = new PriceFieldAst { Field = PriceFieldKind.Close }, Operator = ComparisonOperator.GreaterThan, Right = new LiteralValueAst { Value = 100m } },
                    Actions = new List<ActionAst> { new TradeActionAst { ActionType = TradeActionType.Open, Side = PositionSide.Long }, new TradeActionAst { ActionType = TradeActionType.Close, Side = PositionSide.Long } }
                }
            }
        };
    }

    /// <summary>
    /// Builds the same single entry rule as the other fixtures, but with a Quantity set on its Open
    /// action.
    /// </summary>
    private static StrategyAst BuildNonNullQuantity()
    {
        return new StrategyAst
        {
            Name = "fixture-quantity",
            Direction = "longOnly",
            Rules = new List<RuleAst>
            {
                new()
                {
                    Id = "entry",
                    Condition = new ComparisonConditionAst { Left = new PriceFieldAst { Field = PriceFieldKind.Close }, Operator = ComparisonOperator.GreaterThan, Right = new LiteralValueAst { Value = 100m } },
                    Actions = new List<ActionAst> { new TradeActionAst { ActionType = TradeActionType.Open, Side = PositionSide.Long, Quantity = 0.01m } }
                }
            }
        };
    }

    /// <summary>
    /// Adds one enabled risk rule alongside a single entry rule. The rule's type,
    /// FixtureUnknownRiskRuleAst, is declared privately in this class, so the analyzer cannot refer
    /// to it by name.
    /// </summary>
    private static StrategyAst BuildUnknownRiskRule()
    {
        return new StrategyAst
        {
            Name = "fixture-unknown-risk",
            Direction = "longOnly",
            Rules = new List<RuleAst>
            {
                new()
                {
                    Id = "entry",
                    Condition = new ComparisonConditionAst { Left = new PriceFieldAst { Field = PriceFieldKind.Close }, Operator = ComparisonOperator.GreaterThan, Right = new LiteralValueAst { Value = 100m } },
                    Actions = new List<ActionAst> { new TradeActionAst { ActionType = TradeActionType.Open, Side = PositionSide.Long } }
                }
            },
            RiskRules = new List<RiskRuleAst>
            {
                new FixtureUnknownRiskRuleAst { Enabled = true }
            }
        };
    }

    /// <summary>
    /// Uses the FixedQuantity kind with a quantity of 0.01 plus an extra mode entry in
    /// ExtensionData, which is the case under test. Clone gives an element that no longer depends
    /// on the parsed JsonDocument.
    /// </summary>
    private static StrategyAst BuildMoneyManagementV1()
    {
        return new StrategyAst
        {
            Name = "fixture-mm-v1",
            Direction = "longOnly",
            Rules = new List<RuleAst>
            {
                new()
                {
                    Id = "entry",
                    Condition = new ComparisonConditionAst { Left = new PriceFieldAst { Field = PriceFieldKind.Close }, Operator = ComparisonOperator.GreaterThan, Right = new LiteralValueAst { Value = 100m } },
                    Actions = new List<ActionAst> { new TradeActionAst { ActionType = TradeActionType.Open, Side = PositionSide.Long } }
                }
            },
            PositionSizing = new PositionSizingAst
            {
                Kind = PositionSizingKind.FixedQuantity,
                FixedQuantity = 0.01m,
                ExtensionData = new Dictionary<string, JsonElement>
                {
                    ["mode"] = JsonDocument.Parse("\"martingale\"").RootElement.Clone()
                }
            }
        };
    }

    /// <summary>
    /// Accepts either Compatible or CompatibleWithWarnings, so warnings alone never fail the build.
    /// </summary>
    private static void RequireCompatible(StrategyAst ast)
    {
        // Every fixture is judged only for the CustomDsl evaluator in the Backtest environment.
        // Live, Replay and the Ast mode are never analyzed, even though the snapshot reports them.
        var report = StrategyExecutionCompatibilityAnalyzer.Analyze(ast, StrategyEvaluatorMode.CustomDsl, StrategyExecutionEnvironment.Backtest);
        if (report.Level != StrategyExecutionCompatibilityLevel.Compatible
            && report.Level != StrategyExecutionCompatibilityLevel.CompatibleWithWarnings)
        {
            // The message lists the analyzer's issue codes joined by commas, so a failed build
            // shows which issues caused the unexpected level.
            throw new InvalidOperationException(
                $"Fixture expected Compatible verdict but Analyzer returned {report.Level} with codes [{string.Join(",", report.Issues.Select(i => i.Code))}]. Snapshot cannot record an unstable capability surface.");
        }
    }

    /// <summary>
    /// Stricter than RequireCompatible: only the exact Incompatible level passes, so a fixture that
    /// draws only warnings also fails the build.
    /// </summary>
    private static void RequireIncompatible(StrategyAst ast)
    {
        // Uses the same CustomDsl evaluator and Backtest environment as RequireCompatible, so
        // positive and negative fixtures are judged in one context.
        var report = StrategyExecutionCompatibilityAnalyzer.Analyze(ast, StrategyEvaluatorMode.CustomDsl, StrategyExecutionEnvironment.Backtest);
        if (report.Level != StrategyExecutionCompatibilityLevel.Incompatible)
        {
            // Like the compatible case, the message carries the reported level and issue codes to
            // show what the analyzer returned instead.
            throw new InvalidOperationException(
                $"Fixture expected Incompatible verdict but Analyzer returned {report.Level} with codes [{string.Join(",", report.Issues.Select(i => i.Code))}]. Snapshot cannot record an unstable capability surface.");
        }
    }

    // Unknown member of the RiskRuleAst union, used to exercise the fail-closed
    // unknownRiskRule entry.
    private sealed record FixtureUnknownRiskRuleAst : RiskRuleAst;
}
