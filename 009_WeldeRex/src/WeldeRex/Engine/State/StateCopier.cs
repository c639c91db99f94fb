using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using Contracts = WeldeRex.Contracts.State;

namespace WeldeRex.Engine.State;

/// <summary>
/// Copies the rule-authored runtime state of one isolated execution, so that a
/// keyframe can keep a copy that the rule can never reach. Not a serializer and
/// not a general-purpose deep-copy library: only the kinds listed below enter a
/// keyframe.
///
/// The copy plan of each type is decided once per process, with compiled field
/// accessors. Structs are copied by value. A class-valued object is copied once
/// per copy pass and every reference to it is mapped to its one copy, so shared
/// targets survive with their identity. A cycle through class references is
/// rejected. <see cref="string"/>, the value types in
/// <see cref="SharedSystemTypes"/>, <see cref="Contracts.SessionSnapshot"/>, enums
/// and immutable types are shared, not copied. Delegates are rejected.
///
/// Arrays, List&lt;T&gt;, Dictionary&lt;,&gt; and HashSet&lt;T&gt; are copied
/// through their backing layout. An object whose copy matches what the previous
/// keyframe holds for it is reused from that keyframe instead of copied again.
/// </summary>
public static class StateCopier
{
    /// <param name="sharing">
    /// When given, copies are compared with the copies the previous keyframe
    /// made, so unchanged values are reused, and this pass's copies and counts
    /// are handed back for the next keyframe. Value-equal objects reached by
    /// different references still copy apart.
    /// </param>
    public static T Copy<T>(T source, StateSharing? sharing = null)
    {
        // Without sharing, the pass has no previous map and nothing is reused or reported.
        CopyPass pass = new(sharing?.sharedObjects, sharing?.CreatedByType, sharing?.SegmentLists ?? false);
        T copy = (T)Visit(source, pass)!;
        Admit(pass, sharing);
        return copy;
    }

    /// <summary>
    /// Copies the listed fields of one root object as if the fields formed a
    /// single object, so that objects shared between the fields (a rule often
    /// holds parallel lists over one pool) stay shared.
    /// </summary>
    public static object?[] CopyFields(object root, IReadOnlyList<FieldInfo> fields, StateSharing? sharing = null)
    {
        CopyPass pass = new(sharing?.sharedObjects, sharing?.CreatedByType, sharing?.SegmentLists ?? false);
        object?[] copies = new object?[fields.Count];
        for (int index = 0; index < fields.Count; index++)
        {
            copies[index] = Visit(fields[index].GetValue(root), pass);
        }

        Admit(pass, sharing);
        return copies;
    }

    public static void RestoreFields(object target, IReadOnlyList<FieldInfo> fields, object?[] values)
    {
        if (values.Length != fields.Count)
        {
            throw new ArgumentException("the values do not belong to these fields", nameof(values));
        }

        // The stored values are never handed out: every restore copies them again.
        CopyPass pass = new(null);
        object?[] duplicates = new object?[values.Length];
        for (int index = 0; index < values.Length; index++)
        {
            duplicates[index] = Visit(values[index], pass);
        }

        // Fields are set only after every value has been copied. A copy that throws leaves the
        // target unchanged.
        for (int index = 0; index < fields.Count; index++)
        {
            fields[index].SetValue(target, duplicates[index]);
        }
    }

    /// <summary>
    /// Returns true for the types a keyframe shares instead of copying.
    /// Everything else is either copied field by field or rejected; see
    /// <see cref="Audit"/>.
    /// </summary>
    public static bool IsShared(Type type)
    {
        return IsImmutable(type);
    }

    /// <summary>
    /// Enumerates every type the copier would reach from these fields: what is
    /// shared, what is copied, and what cannot be copied at all.
    /// </summary>
    /// <remarks>
    /// Audits by declared type only: a field declared as an interface or as
    /// object copies by its runtime type, which the audit cannot know.
    /// </remarks>
    public static IReadOnlyList<StateCopyAuditEntry> Audit(IEnumerable<FieldInfo> fields)
    {
        List<StateCopyAuditEntry> entries = [];
        HashSet<Type> seen = [];
        foreach (FieldInfo field in fields)
        {
            AuditType(field.FieldType, $"{field.DeclaringType?.Name}.{field.Name}", seen, entries);
        }

        return entries;
    }

    private static void Admit(CopyPass pass, StateSharing? sharing)
    {
        if (sharing == null) return;
        // The map is replaced, not merged. Only objects reached in this pass can be reused by the
        // next keyframe.
        sharing.sharedObjects = pass.copies;
        sharing.Created = pass.created;
        sharing.Reused = pass.reused;
    }

    private static object? Visit(object? value, CopyPass pass)
    {
        if (value == null) return null;
        Type type = value.GetType();
        TypePlan plan = Plan(type);
        switch (plan.Kind)
        {
            case CopyKind.Shared:
                return value;
            case CopyKind.Reference:
                return VisitObject(value, plan, pass);
            case CopyKind.Value:
                return VisitStruct(value, plan, pass);
            case CopyKind.Collection2:
                {
                    if (pass.TryGetCopy(value, out object? existing)) return existing;
                    // Collections take the same guard, so a list that reaches itself through its
                    // elements is rejected.
                    pass.EnterCycleGuard(value, type);
                    (object collection, bool reused) = plan.Collection!.CopyCollection(value, pass);
                    return pass.Record(value, collection, reused);
                }
            default:
                throw new StateCopyException(
                    $"{TypeName(type)} cannot be copied as keyframe state: {plan.UnsupportedReason}");
        }
    }

    /// <summary>
    /// A class is copied once and shared by everything that references it.
    /// When every copied field came back unchanged against the previous
    /// keyframe's copy, that copy is returned rather than a new one.
    /// </summary>
    private static object? VisitObject(object value, TypePlan plan, CopyPass pass)
    {
        // The lookup comes before the cycle guard. A target reached a second time after its copy
        // finished maps to that copy, and only a reference back into an unfinished object counts
        // as a cycle.
        if (pass.TryGetCopy(value, out object? existing)) return existing;
        pass.EnterCycleGuard(value, plan.Type);

        object? previous = pass.FindPrevious(value, plan.Type);
        // The immutable fields are compared first. When they already differ, the field loop still
        // copies but no longer compares against the previous copy.
        bool same = previous != null && plan.SharedSame(value, previous);
        int count = plan.Get.Length;
        object?[]? copies = count > 0 ? new object?[count] : null;
        for (int index = 0; index < count; index++)
        {
            object? copy = Visit(plan.Get[index](value), pass);
            copies![index] = copy;
            // Each fresh copy is compared with the field the previous copy holds. A reused child
            // keeps the same reference there, so the comparison succeeds by identity.
            if (same && !Same(copy, plan.Get[index](previous!))) same = false;
        }

        // The previous copy is reused whole. Recording it makes every other reference in this pass
        // map to it as well.
        if (same) return pass.Record(value, previous!, true);

        // MemberwiseClone already carries the immutable fields. Only the deep fields are
        // overwritten.
        object clone = CloneMethod(value);
        for (int index = 0; index < count; index++)
        {
            plan.Set[index](clone, copies![index]);
        }

        return pass.Record(value, clone, false);
    }

    /// <summary>
    /// A value type is copied by value, memberwise.
    /// </summary>
    private static object? VisitStruct(object value, TypePlan plan, CopyPass pass)
    {
        // Structs are boxed here. The setters unbox to a pointer into this box, so they write into
        // the clone in place.
        object clone = CloneMethod(value);
        for (int index = 0; index < plan.Get.Length; index++)
        {
            plan.Set[index](clone, Visit(plan.Get[index](value), pass));
        }

        return clone;
    }

    /// <summary>
    /// Compares one copied value with the same value of the predecessor's copy.
    /// References are compared before anything else; strings compare
    /// ordinally, shared value types by their exact identity, other value
    /// types field by field, and distinct class instances count as different.
    /// </summary>
    private static bool Same(object? a, object? b)
    {
        if (a == b) return true;
        if (a is null || b is null) return false;
        Type type = a.GetType();
        if (type != b.GetType()) return false;
        if (a is string left) return string.Equals(left, (string)b, StringComparison.Ordinal);
        if (!type.IsValueType) return false;
        TypePlan plan = Plan(type);
        // Shared value types compare by exact identity. 0.0 and -0.0 differ, and a NaN equals a
        // NaN with the same bits.
        if (plan.Kind == CopyKind.Shared) return ExactEqualities.GetOrAdd(type, CompileExactEquality)(a, b);
        if (!plan.SharedSame(a, b)) return false;
        for (int index = 0; index < plan.Get.Length; index++)
        {
            if (!Same(plan.Get[index](a), plan.Get[index](b))) return false;
        }

        return true;
    }

    private static TypePlan Plan(Type type)
    {
        return Plans.GetOrAdd(type, AnalyzePlan);
    }

    /// <summary>
    /// The copy decision for one type, computed once per type per process: what
    /// the type is and, for structs and copied classes, the compiled accessors
    /// for each copied field.
    /// </summary>
    private static TypePlan AnalyzePlan(Type type)
    {
        if (IsImmutable(type))
        {
            return new TypePlan { Kind = CopyKind.Shared, Type = type };
        }

        if (typeof(Delegate).IsAssignableFrom(type))
        {
            return Unsupported(type, "a delegate (wiring, not state)");
        }

        if (type.IsArray)
        {
            if (!type.IsSZArray)
            {
                return Unsupported(type, "only one-dimensional, zero-based arrays are copied");
            }

            return Collected(type, typeof(ArrayCopier<>).MakeGenericType(type.GetElementType()!));
        }

        if (type.IsGenericType)
        {
            Type definition = type.GetGenericTypeDefinition();
            Type[] arguments = type.GetGenericArguments();
            if (definition == typeof(List<>) || definition == typeof(SegmentedList<>))
            {
                return Collected(type, typeof(ListCopier<>).MakeGenericType(arguments));
            }

            if (definition == typeof(Dictionary<,>))
            {
                return Collected(type, typeof(DictionaryCopier<,>).MakeGenericType(arguments));
            }

            if (definition == typeof(HashSet<>))
            {
                return Collected(type, typeof(HashSetCopier<>).MakeGenericType(arguments));
            }
        }

        if (type.IsValueType)
        {
            Type? underlying = Nullable.GetUnderlyingType(type);
            // A nullable value uses the plan of its underlying type. Boxing a nullable yields
            // either null or the underlying value.
            if (underlying != null) return Plan(underlying);
            if (type.IsPointer || type.IsByRefLike)
            {
                return Unsupported(type, "a pointer or ref struct");
            }

            return CopyableValue(type, CopyKind.Value);
        }

        // Only concrete classes from WeldeRex assemblies are copied field by field. Any other class
        // is unsupported unless it is immutable or a listed collection.
        if (IsTimingType(type) && type.IsClass && !type.IsAbstract)
        {
            return CopyableValue(type, CopyKind.Reference);
        }

        return Unsupported(type, IsTimingType(type)
            ? "abstract"
            : "not a WeldeRex type and not a listed collection or immutable type");
    }

    private static TypePlan Unsupported(Type type, string why)
    {
        return new TypePlan { Kind = CopyKind.Unsupported, Type = type, UnsupportedReason = why };
    }

    private static TypePlan Collected(Type type, Type copier)
    {
        try
        {
            // If the copier throws a StateCopyException while being created, this becomes an
            // Unsupported plan. Copying then reports the reason instead of failing here.
            return new TypePlan { Kind = CopyKind.Collection2, Type = type, Collection = (ICollectionCopier)Activator.CreateInstance(copier)! };
        }
        catch (TargetInvocationException exception) when (exception.InnerException is StateCopyException rejected)
        {
            return Unsupported(type, rejected.Message);
        }
    }

    private static TypePlan CopyableValue(Type type, CopyKind kind)
    {
        FieldInfo[] fields = Fields(type);
        // Immutable fields are left to MemberwiseClone and compared through SharedSame. Only the
        // remaining fields get compiled accessors and are visited.
        FieldInfo[] deep = fields.Where(field => !IsImmutable(field.FieldType)).ToArray();
        FieldInfo[] sharedFields = fields.Where(field => IsImmutable(field.FieldType)).ToArray();
        return new TypePlan
        {
            Kind = kind,
            Type = type,
            Deep = deep,
            Get = deep.Select(CompileGetter).ToArray(),
            Set = deep.Select(CompileSetter).ToArray(),
            SharedSame = sharedFields.Length == 0
                ? static (_, _) => true
                : CompileSame(type, sharedFields),
        };
    }

    private static bool IsTimingType(Type type)
    {
        string? name = type.Assembly.GetName().Name;
        return name != null && name.StartsWith("WeldeRex", StringComparison.Ordinal);
    }

    /// <summary>
    /// The instance fields of a type and of its base types, up to but excluding
    /// System.Object and System.ValueType.
    /// </summary>
    private static FieldInfo[] Fields(Type type)
    {
        List<FieldInfo> fields = [];
        for (Type? current = type; current != null && current != typeof(object) && current != typeof(ValueType); current = current.BaseType)
        {
            fields.AddRange(current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
        }

        return fields.ToArray();
    }

    /// <summary>
    /// True for the immutable types a copy shares. The answer is cached per
    /// type; a type met again while its own analysis runs counts as mutable.
    /// </summary>
    private static bool IsImmutable(Type type)
    {
        if (ImmutableTypes.TryGetValue(type, out bool immutable)) return immutable;
        // The lock makes the analysis, and the Analyzing set it depends on, single-threaded. The
        // cache read before it stays lock-free.
        lock (AnalysisLock)
        {
            if (ImmutableTypes.TryGetValue(type, out immutable)) return immutable;
            // A type met again while its own analysis is running answers false. Only the outer
            // analysis stores its result, so this provisional false is not cached for the inner
            // occurrence.
            if (!Analyzing.Add(type)) return false;
            try
            {
                bool result = AnalyzeImmutable(type);
                ImmutableTypes[type] = result;
                return result;
            }
            finally
            {
                Analyzing.Remove(type);
            }
        }
    }

    /// <summary>
    /// The system value types, enums and the Contracts snapshot; structs whose
    /// fields are all immutable; and sealed Timing classes whose fields are
    /// all readonly and immutable.
    /// </summary>
    private static bool AnalyzeImmutable(Type type)
    {
        if (type.IsPrimitive || type.IsEnum || SharedSystemTypes.Contains(type))
        {
            return true;
        }

        if (type == typeof(WeldeRex.Contracts.State.SessionSnapshot))
        {
            return true;
        }

        Type? underlying = Nullable.GetUnderlyingType(type);
        if (underlying != null)
        {
            return IsImmutable(underlying);
        }

        if (type.IsArray || type.IsInterface || type.IsAbstract || type == typeof(object) || type.IsPointer ||
            type.IsByRefLike || typeof(Delegate).IsAssignableFrom(type) || type.ContainsGenericParameters)
        {
            return false;
        }

        if (type.IsValueType)
        {
            return Fields(type).All(field => IsImmutable(field.FieldType));
        }

        if (IsTimingType(type) && type.IsSealed)
        {
            // A sealed class counts as immutable only when every field is readonly and of an
            // immutable type.
            return Fields(type).All(field => field.IsInitOnly && IsImmutable(field.FieldType));
        }

        return false;
    }

    private static Func<object, object?> CompileGetter(FieldInfo field)
    {
        Type owner = field.DeclaringType!;
        // Skipping visibility checks lets the accessor read private and readonly fields.
        DynamicMethod method = new("get_" + owner.Name + "_" + field.Name, typeof(object), [typeof(object)], typeof(StateCopier).Module, true);
        ILGenerator il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        // Unbox yields a reference into the boxed struct rather than a copy. That is what lets a
        // setter change the boxed clone.
        il.Emit(owner.IsValueType ? OpCodes.Unbox : OpCodes.Castclass, owner);
        il.Emit(OpCodes.Ldfld, field);
        if (field.FieldType.IsValueType)
        {
            il.Emit(OpCodes.Box, field.FieldType);
        }

        il.Emit(OpCodes.Ret);
        return method.CreateDelegate<Func<object, object?>>();
    }

    private static Action<object, object?> CompileSetter(FieldInfo field)
    {
        Type owner = field.DeclaringType!;
        DynamicMethod method = new("set_" + owner.Name + "_" + field.Name, typeof(void), [typeof(object), typeof(object)], typeof(StateCopier).Module, true);
        ILGenerator il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(owner.IsValueType ? OpCodes.Unbox : OpCodes.Castclass, owner);
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(field.FieldType.IsValueType ? OpCodes.Unbox_Any : OpCodes.Castclass, field.FieldType);
        il.Emit(OpCodes.Stfld, field);
        il.Emit(OpCodes.Ret);
        return method.CreateDelegate<Action<object, object?>>();
    }

    /// <summary>
    /// Checks whether the immutable fields of two values describe the same
    /// value, each under its type's exact identity.
    /// </summary>
    private static Func<object, object, bool> CompileSame(Type type, FieldInfo[] fields)
    {
        ParameterExpression left = Expression.Parameter(typeof(object), "a");
        ParameterExpression right = Expression.Parameter(typeof(object), "b");
        Expression typed_left = type.IsValueType
            ? Expression.Unbox(left, type)
            : Expression.Convert(left, type);
        Expression typed_right = type.IsValueType
            ? Expression.Unbox(right, type)
            : Expression.Convert(right, type);
        Expression result = Expression.Constant(true);
        foreach (FieldInfo field in fields)
        {
            result = Expression.AndAlso(result, FieldsSame(
                field.FieldType,
                Expression.Field(typed_left, field),
                Expression.Field(typed_right, field)));
        }

        return Expression.Lambda<Func<object, object, bool>>(result, left, right).Compile();
    }

    private static Func<object, object, bool> CompileExactEquality(Type type)
    {
        ParameterExpression left = Expression.Parameter(typeof(object), "a");
        ParameterExpression right = Expression.Parameter(typeof(object), "b");
        return Expression.Lambda<Func<object, object, bool>>(
            FieldsSame(
                type,
                Expression.Unbox(left, type),
                Expression.Unbox(right, type)),
            left,
            right).Compile();
    }

    internal static Func<T, T, bool> CreateEqualityFor<T>()
    {
        ParameterExpression left = Expression.Parameter(typeof(T), "a");
        ParameterExpression right = Expression.Parameter(typeof(T), "b");
        return Expression.Lambda<Func<T, T, bool>>(
            FieldsSame(typeof(T), left, right),
            left,
            right).Compile();
    }

    private static Expression FieldsSame(Type type, Expression left, Expression right)
    {
        // Comparing doubles by their bits makes NaN equal to itself and tells 0.0 from -0.0. Under
        // ==, NaN would never match, and a changed sign of zero would go unnoticed.
        if (type == typeof(double)) return Expression.Equal(Expression.Call(DoubleBits, left), Expression.Call(DoubleBits, right));
        if (type == typeof(float)) return Expression.Equal(Expression.Call(SingleBits, left), Expression.Call(SingleBits, right));
        if (type == typeof(decimal)) return Expression.Call(DecimalSameMethod, left, right);
        if (type == typeof(string)) return Expression.Call(StringEquals, left, right);
        if (type == typeof(DateTime)) return Expression.Call(DateTimeSameMethod, left, right);
        if (type == typeof(DateTimeOffset)) return Expression.Call(DateTimeOffsetSameMethod, left, right);
        if (type.IsEnum)
        {
            Type underlying = Enum.GetUnderlyingType(type);
            return Expression.Equal(Expression.Convert(left, underlying), Expression.Convert(right, underlying));
        }

        if (type.IsPrimitive ||
            type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(DateOnly) || type == typeof(TimeOnly))
        {
            return Expression.Equal(left, right);
        }

        Type? underlying_ = Nullable.GetUnderlyingType(type);
        if (underlying_ != null)
        {
            MemberExpression has_value = Expression.Property(left, "HasValue");
            MemberExpression has_value_ = Expression.Property(right, "HasValue");
            return Expression.AndAlso(
                Expression.Equal(has_value, has_value_),
                Expression.OrElse(
                    Expression.Not(has_value),
                    FieldsSame(
                        underlying_,
                        Expression.Property(left, "Value"),
                        Expression.Property(right, "Value"))));
        }

        if (type.IsValueType)
        {
            Expression result_ = Expression.Constant(true);
            foreach (FieldInfo field in Fields(type))
            {
                result_ = Expression.AndAlso(result_, FieldsSame(
                    field.FieldType,
                    Expression.Field(left, field),
                    Expression.Field(right, field)));
            }

            return result_;
        }

        return Expression.ReferenceEqual(left, right);
    }

    /// <summary>
    /// Decimals compare bit for bit, so 1.0m and 1.00m differ.
    /// </summary>
    private static bool DecimalSame(decimal a, decimal b)
    {
        // The scale is part of the bits, so 1.0m (scale 1) and 1.00m (scale 2) differ even though
        // they are equal as numbers.
        return decimal.GetBits(a).AsSpan().SequenceEqual(decimal.GetBits(b));
    }

    private static bool DateTimeSame(DateTime a, DateTime b)
    {
        // Kind is compared as well, so equal ticks marked Utc and Local count as different.
        return a.Ticks == b.Ticks && a.Kind == b.Kind;
    }

    private static bool DateTimeOffsetSame(DateTimeOffset a, DateTimeOffset b)
    {
        // Two instants with equal ticks but different offsets count as different.
        return a.Ticks == b.Ticks && a.Offset == b.Offset;
    }

    private static void AuditType(Type type, string path, HashSet<Type> seen, List<StateCopyAuditEntry> entries)
    {
        // Each type is reported once, under the first path that reaches it.
        if (!seen.Add(type)) return;
        if (IsImmutable(type))
        {
            entries.Add(new StateCopyAuditEntry(path, type, "shared", null));
            return;
        }

        if (type.IsInterface)
        {
            if (type.IsGenericType && CollectionInterfaces.Contains(type.GetGenericTypeDefinition()))
            {
                entries.Add(new StateCopyAuditEntry(path, type, "collection interface (copied by its runtime type)", null));
                foreach (Type argument in type.GetGenericArguments())
                {
                    AuditType(argument, path + "<" + TypeName(argument) + ">", seen, entries);
                }

                return;
            }

            entries.Add(new StateCopyAuditEntry(path, type, "interface", "an interface that is not a listed collection: its runtime type is unknown"));
            return;
        }

        if (type == typeof(object))
        {
            entries.Add(new StateCopyAuditEntry(path, type, "object", "declared as object: its runtime type is unknown"));
            return;
        }

        Type? underlying = Nullable.GetUnderlyingType(type);
        if (underlying != null)
        {
            AuditType(underlying, path, seen, entries);
            return;
        }

        TypePlan plan = Plan(type);
        if (plan.Kind == CopyKind.Collection2)
        {
            entries.Add(new StateCopyAuditEntry(path, type, "collection", null));
            foreach (Type element in type.IsArray ? new[] { type.GetElementType()! } : type.GetGenericArguments())
            {
                AuditType(element, path + "[" + TypeName(element) + "]", seen, entries);
            }

            return;
        }

        if (plan.Kind == CopyKind.Unsupported)
        {
            entries.Add(new StateCopyAuditEntry(path, type, "unsupported", plan.UnsupportedReason));
            return;
        }

        entries.Add(new StateCopyAuditEntry(path, type, plan.Kind == CopyKind.Value ? "struct (fields copied)" : "object (fields copied)", null));
        foreach (FieldInfo field in plan.Deep)
        {
            AuditType(field.FieldType, TypeName(type) + "." + field.Name, seen, entries);
        }
    }

    internal static string TypeName(Type type)
    {
        if (!type.IsGenericType)
        {
            return type.Name;
        }

        // A generic name carries its arity after a backtick. List`1 over Int32 prints as
        // List<Int32>.
        int tick = type.Name.IndexOf('`');
        string name = tick < 0 ? type.Name : type.Name.Substring(0, tick);
        return name + "<" + string.Join(", ", type.GetGenericArguments().Select(TypeName)) + ">";
    }

    private static readonly Func<object, object> CloneMethod = (Func<object, object>)typeof(object).GetMethod(
        "MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!.CreateDelegate(typeof(Func<object, object>));

    private static readonly ConcurrentDictionary<Type, TypePlan> Plans = new();
    private static readonly ConcurrentDictionary<Type, bool> ImmutableTypes = new();
    private static readonly ConcurrentDictionary<Type, Func<object, object, bool>> ExactEqualities = new();

    /// <summary>
    /// Immutable system value types that a keyframe shares rather than copies.
    /// </summary>
    public static readonly IReadOnlySet<Type> SharedSystemTypes = new HashSet<Type>
    {
        typeof(string),
        typeof(decimal),
        typeof(DateTime),
        typeof(DateTimeOffset),
        typeof(TimeSpan),
        typeof(Guid),
        typeof(DateOnly),
        typeof(TimeOnly),
    };

    private static readonly object AnalysisLock = new();
    private static readonly HashSet<Type> Analyzing = [];
    private static readonly MethodInfo DoubleBits = typeof(BitConverter).GetMethod(
        "DoubleToInt64Bits", [typeof(double)])!;
    private static readonly MethodInfo SingleBits = typeof(BitConverter).GetMethod(
        "SingleToInt32Bits", [typeof(float)])!;
    private static readonly MethodInfo StringEquals = typeof(string).GetMethod(
        nameof(string.Equals), [typeof(string), typeof(string)])!;
    private static readonly MethodInfo DecimalSameMethod = typeof(StateCopier).GetMethod(
        nameof(DecimalSame), BindingFlags.NonPublic | BindingFlags.Static)!;
    private static readonly MethodInfo DateTimeSameMethod = typeof(StateCopier).GetMethod(
        nameof(DateTimeSame), BindingFlags.NonPublic | BindingFlags.Static)!;
    private static readonly MethodInfo DateTimeOffsetSameMethod = typeof(StateCopier).GetMethod(
        nameof(DateTimeOffsetSame), BindingFlags.NonPublic | BindingFlags.Static)!;

    /// <summary>
    /// Collection interfaces whose declared fields the audit reports as copied
    /// by their runtime type.
    /// </summary>
    private static readonly Type[] CollectionInterfaces =
    [
        typeof(IEnumerable<>),
        typeof(IReadOnlyList<>),
        typeof(IReadOnlyCollection<>),
        typeof(IList<>),
        typeof(ICollection<>),
        typeof(IReadOnlyDictionary<,>),
        typeof(IDictionary<,>),
        typeof(ISet<>),
        typeof(IReadOnlySet<>),
    ];

    /// <summary>
    /// One copy pass: every object is copied once and every reference to it maps
    /// to that copy. Objects currently being copied are tracked, so a reference
    /// cycle is rejected.
    /// </summary>
    private sealed class CopyPass(
        Dictionary<object, object>? previous,
        Dictionary<string, (long Copies, long Elements)>? byType = null,
        bool segmentLists = false)
    {
        public readonly bool SegmentLists = segmentLists;
        public readonly Dictionary<string, (long Copies, long Elements)>? CountsByType = byType;
        public readonly Dictionary<object, object> copies =
            new(ReferenceEqualityComparer.Instance);

        public readonly HashSet<object> inProgress = new(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// What the previous keyframe's pass produced for each source object.
        /// </summary>
        public readonly Dictionary<object, object>? previous = previous;
        public long created;
        public long reused;

        public object? FindPrevious(object value, Type type)
        {
            // A previous copy of another runtime type is ignored, so a field that changed type is
            // copied fresh.
            if (previous == null || !previous.TryGetValue(value, out object? found) ||
                found.GetType() != type) return null;
            return found;
        }

        public bool TryGetCopy(object value, out object? copy)
        {
            return copies.TryGetValue(value, out copy);
        }

        public void EnterCycleGuard(object value, Type type)
        {
            if (!inProgress.Add(value))
            {
                throw new StateCopyException(
                    $"the state holds a cycle through {TypeName(type)}; it cannot be copied as a keyframe");
            }
        }

        public object Record(object source, object copy, bool wasReused)
        {
            // Leaving the in-progress set here makes later references map to the copy without
            // tripping the cycle guard.
            inProgress.Remove(source);
            copies[source] = copy;
            if (wasReused)
            {
                reused++;
            }
            else
            {
                created++;
                if (CountsByType != null)
                {
                    string name = TypeName(copy.GetType());
                    // Only fresh copies are counted. Elements means array length or collection
                    // count, and 0 for other objects.
                    long items = copy is Array array ? array.Length : copy is System.Collections.ICollection collection ? collection.Count : 0;
                    CountsByType.TryGetValue(name, out (long Copies, long Elements) totals);
                    CountsByType[name] = (totals.Copies + 1, totals.Elements + items);
                }
            }

            return copy;
        }
    }

    /// <summary>
    /// What one type needs from the copier, decided once and then only read.
    /// </summary>
    private sealed class TypePlan
    {
        public required CopyKind Kind { get; init; }
        public required Type Type { get; init; }
        public string? UnsupportedReason { get; init; }

        /// <summary>
        /// The copied fields and their compiled accessors; Get and Set are
        /// index-parallel to Deep.
        /// </summary>
        public FieldInfo[] Deep { get; init; } = [];
        public Func<object, object?>[] Get { get; init; } = [];
        public Action<object, object?>[] Set { get; init; } = [];

        /// <summary>
        /// Returns true when every immutable field of two values describes the
        /// same value; true trivially when the type has no such fields.
        /// </summary>
        public Func<object, object, bool> SharedSame { get; init; } = static (_, _) => true;

        /// <summary>
        /// For <see cref="CopyKind.Collection2"/>: how to copy one of these.
        /// </summary>
        public ICollectionCopier? Collection { get; init; }
    }

    /// <summary>
    /// Copies elements of one static type: shared when the type is immutable,
    /// otherwise through the general copy.
    /// </summary>
    private static class ElementCopier<T>
    {
        public static readonly bool isShared;
        public static readonly Func<T, T, bool> sameFunc;

        static ElementCopier()
        {
            isShared = IsImmutable(typeof(T));
            // The comparer for elements that are not shared is never called; ElementSame falls
            // back to Same for them.
            sameFunc = isShared ? CreateEqualityFor<T>() : static (_, _) => false;
        }

        public static T CopyElement(T value, CopyPass pass)
        {
            // Immutable elements are passed through without visiting.
            return isShared ? value : (T)Visit(value, pass)!;
        }

        public static bool ElementSame(T a, T b)
        {
            return isShared ? sameFunc(a, b) : Same(a, b);
        }
    }

    /// <summary>
    /// Copies an array element by element; when the result matches the array
    /// the previous keyframe holds, that array is returned instead.
    /// </summary>
    private sealed class ArrayCopier<T> : ICollectionCopier
    {
        public (object Copy, bool Reused) CopyCollection(object value, CopyPass pass)
        {
            T[] source = (T[])value;
            // An empty array has nothing to change, so the source itself is kept and counted as
            // reused.
            if (source.Length == 0) return (source, true);
            T[]? previous = pass.FindPrevious(source, typeof(T[])) as T[];
            if (ElementCopier<T>.isShared)
            {
                // Arrays of immutable elements are compared against the previous copy before
                // cloning, so an unchanged array costs no allocation.
                return previous != null && previous.Length == source.Length && AllSame(source, previous)
                    ? (previous, true)
                    : ((T[])source.Clone(), false);
            }

            T[] copy = new T[source.Length];
            for (int index = 0; index < source.Length; index++)
            {
                copy[index] = ElementCopier<T>.CopyElement(source[index], pass);
            }

            return previous != null && previous.Length == source.Length && AllSame(copy, previous)
                ? (previous, true)
                : (copy, false);
        }

        private static bool AllSame(T[] a, T[] b)
        {
            for (int index = 0; index < a.Length; index++)
            {
                if (!ElementCopier<T>.ElementSame(a[index], b[index])) return false;
            }

            return true;
        }
    }

    /// <summary>
    /// A list copy that extends an earlier copy: its logical contents are the
    /// first <see cref="PrefixCount"/> entries of <see cref="Prefix"/> followed
    /// by its own entries. <see cref="LogicalCapacity"/> keeps the source's
    /// capacity.
    /// </summary>
    internal sealed class SegmentedList<T> : List<T>
    {
        public SegmentedList(List<T> prefix, int prefixCount, int logicalCapacity, int depth, IEnumerable<T> tail) : base(tail)
        {
            Prefix = prefix;
            PrefixCount = prefixCount;
            LogicalCapacity = logicalCapacity;
            Depth = depth;
        }

        public List<T> Prefix { get; }
        public int PrefixCount { get; }
        public int LogicalCapacity { get; }
        public int Depth { get; }
        public int LogicalCount => PrefixCount + Count;
    }

    /// <summary>
    /// Copies a List&lt;T&gt;. A list equal to the previous keyframe's copy, with
    /// the same capacity, reuses that copy; with segmented lists enabled, a list
    /// that only appended to it becomes a <see cref="SegmentedList{T}"/> holding
    /// the appended entries. A segmented list is copied back into a plain list.
    /// </summary>
    private sealed class ListCopier<T> : ICollectionCopier
    {
        /// <summary>
        /// MaxDepth bounds the prefix chain, so Flatten walks at most eight segments. Beyond that
        /// the list is copied as a plain list again.
        /// </summary>
        private const int MaxDepth = 8;

        public (object Copy, bool Reused) CopyCollection(object value, CopyPass pass)
        {
            if (value is SegmentedList<T> segmented)
            {
                List<T> items = Flatten(segmented);
                // Restoring from a segmented list gives a plain list with the source's recorded
                // capacity.
                List<T> restored = new(segmented.LogicalCapacity);
                foreach (T item in items)
                {
                    restored.Add(ElementCopier<T>.CopyElement(item, pass));
                }

                return (restored, false);
            }

            List<T> source = (List<T>)value;
            List<T>? previous = pass.previous != null && pass.previous.TryGetValue(source, out object? stored)
                ? stored as List<T>
                : null;
            int count = source.Count;
            T[] copies = new T[count];
            for (int index = 0; index < count; index++)
            {
                copies[index] = ElementCopier<T>.CopyElement(source[index], pass);
            }

            if (previous != null)
            {
                List<T> earlier = Flatten(previous);
                int earlierCount = earlier.Count;
                // The capacity to compare is the segmented list's recorded logical capacity, since
                // its own capacity covers only the tail.
                int earlierCapacity = previous is SegmentedList<T> earlierSegmented ? earlierSegmented.LogicalCapacity : previous.Capacity;
                int matched = 0;
                // The count of leading entries that match the previous keyframe's logical
                // contents.
                while (matched < earlierCount && matched < count && ElementCopier<T>.ElementSame(copies[matched], earlier[matched]))
                {
                    matched++;
                }

                // A list is reused only when its count and capacity also match, so the copy keeps
                // the same growth behaviour as the source.
                if (matched == earlierCount && count == earlierCount && earlierCapacity == source.Capacity)
                {
                    return (previous, true);
                }

                int depth = previous is SegmentedList<T> prefix ? prefix.Depth : 0;
                // A list segments only when it kept every earlier entry and appended more. For
                // example, an earlier copy of 100 entries and a source of 103 give a segment
                // holding just the last 3.
                if (pass.SegmentLists && matched == earlierCount && earlierCount > 0 && count > earlierCount && depth < MaxDepth)
                {
                    // The segment records the source's capacity, so a later restore rebuilds the
                    // list at that capacity.
                    return (new SegmentedList<T>(previous, earlierCount, source.Capacity, depth + 1, copies.Skip(earlierCount)), false);
                }
            }

            List<T> fresh = new(source.Capacity);
            fresh.AddRange(copies);
            return (fresh, false);
        }

        /// <summary>
        /// The logical contents of a list, walking a segmented list's prefix
        /// chain back to its plain root.
        /// </summary>
        private static List<T> Flatten(List<T> list)
        {
            if (list is not SegmentedList<T> top)
            {
                return list;
            }

            // Segments are pushed from the newest back to the plain root, then replayed oldest
            // first.
            Stack<SegmentedList<T>> segments = new();
            List<T> current = top;
            while (current is SegmentedList<T> segment)
            {
                segments.Push(segment);
                current = segment.Prefix;
            }

            List<T> flat = new(top.LogicalCount);
            flat.AddRange(current);
            while (segments.Count > 0)
            {
                SegmentedList<T> segment = segments.Pop();
                // A segment covers only the first PrefixCount entries of its prefix. Anything past
                // that is dropped before the segment's own entries are added.
                if (flat.Count > segment.PrefixCount)
                {
                    flat.RemoveRange(segment.PrefixCount, flat.Count - segment.PrefixCount);
                }

                flat.AddRange(segment);
            }

            return flat;
        }
    }

    /// <summary>
    /// The backing fields of a hashed collection and of its entries, found by
    /// name on the executing runtime.
    /// </summary>
    private sealed class HashLayout
    {
        public required FieldInfo Buckets { get; init; }
        public required FieldInfo Entries { get; init; }
        public required FieldInfo Count { get; init; }
        public required FieldInfo FreeList { get; init; }
        public required FieldInfo FreeCount { get; init; }
        public required FieldInfo Comparer { get; init; }
        public required FieldInfo EntryHash { get; init; }
        public required FieldInfo EntryNext { get; init; }
        public required FieldInfo EntryKey { get; init; }
        public FieldInfo? EntryValue { get; init; }
        public FieldInfo[] Views { get; init; } = [];

        public static HashLayout Create(Type collection, string entryHash, string entryNext, string entryKey, string? entryValue, params string[] views)
        {
            // The backing fields are found by their private names. A runtime without them fails
            // with a StateCopyException rather than copying part of the collection.
            FieldInfo entries = RequireField(collection, "_entries");
            Type entryType = entries.FieldType.GetElementType()
                ?? throw new StateCopyException(TypeName(collection) + "._entries is not an array");
            return new HashLayout
            {
                Buckets = RequireField(collection, "_buckets"),
                Entries = entries,
                Count = RequireField(collection, "_count"),
                FreeList = RequireField(collection, "_freeList"),
                FreeCount = RequireField(collection, "_freeCount"),
                Comparer = RequireField(collection, "_comparer"),
                EntryHash = RequireField(entryType, entryHash),
                EntryNext = RequireField(entryType, entryNext),
                EntryKey = RequireField(entryType, entryKey),
                EntryValue = entryValue == null ? null : RequireField(entryType, entryValue),
                Views = views.Select(RequireNamedField).ToArray(),
            };

            FieldInfo RequireField(Type type, string name)
            {
                return type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new StateCopyException(TypeName(collection) + " has no field " + name + " on this runtime: its layout cannot be copied exactly");
            }

            FieldInfo RequireNamedField(string name)
            {
                return RequireField(collection, name);
            }
        }
    }

    /// <summary>
    /// Copies a Dictionary or HashSet through its entries array, so every entry
    /// keeps its slot and stored hash. When the copied entries match the copy
    /// the previous keyframe holds, that copy is reused. Otherwise the
    /// collection is cloned with a copied entries array; when keys were copied
    /// rather than shared, their hashes and the bucket chains are rebuilt.
    /// </summary>
    private abstract class HashCopier<TKey> : ICollectionCopier
    {
        private const int Free = -1;

        protected abstract HashLayout Layout { get; }

        protected abstract bool ValuesShared { get; }

        public (object Copy, bool Reused) CopyCollection(object value, CopyPass pass)
        {
            HashLayout layout = Layout;
            Type runtimeType = value.GetType();
            object? previous = pass.FindPrevious(value, runtimeType);
            Array? entries = (Array?)layout.Entries.GetValue(value);
            int count = (int)layout.Count.GetValue(value)!;
            bool keysShared = ElementCopier<TKey>.isShared;
            // A collection needs a deep pass when either its keys or its values are not shared.
            bool deep = !keysShared || !ValuesShared;

            object?[] keys = new object?[count];
            object?[] values = new object?[count];
            int[] next = new int[count];
            for (int index = 0; index < count; index++)
            {
                object entry = entries!.GetValue(index)!;
                next[index] = (int)layout.EntryNext.GetValue(entry)!;
                // On the entry layout read here, a used slot's next is -1 or a chain index, and a
                // slot on the free list holds a value below -1. A free slot has no key or value to
                // copy, so its key and value are left null.
                if (next[index] < Free) continue;
                object? key = layout.EntryKey.GetValue(entry);
                keys[index] = keysShared ? key : Visit(key, pass);
                FieldInfo? valueField = layout.EntryValue;
                if (valueField != null)
                {
                    object? stored = valueField.GetValue(entry);
                    values[index] = ValuesShared ? stored : Visit(stored, pass);
                }
            }

            // Reuse requires the same slot layout as well as equal contents. This keeps iteration
            // order and free-slot reuse identical to the source.
            if (previous != null && SameLayout(value, previous, entries, keys, values, next, count))
            {
                return (previous, true);
            }

            // When nothing needs copying, keys is passed as null, so the entries are only cloned
            // and never edited.
            return (Materialize(value, entries, deep ? keys : null, values, keysShared, count, next), false);
        }

        /// <summary>
        /// True when the previous copy has the same count, free list, array
        /// sizes, free slots and, in every used slot, the same key and value.
        /// </summary>
        private bool SameLayout(
            object shown,
            object previous,
            Array? entries,
            object?[] keys,
            object?[] values,
            int[] next,
            int count)
        {
            HashLayout layout = Layout;
            // Count, free list head and free count must all match. Two collections with equal keys
            // but different removal histories lay out their slots differently.
            if ((int)layout.Count.GetValue(previous)! != count ||
                (int)layout.FreeList.GetValue(previous)! != (int)layout.FreeList.GetValue(shown)! ||
                (int)layout.FreeCount.GetValue(previous)! != (int)layout.FreeCount.GetValue(shown)!)
            {
                return false;
            }

            Array? previousEntries = (Array?)layout.Entries.GetValue(previous);
            int[]? previousBuckets = (int[]?)layout.Buckets.GetValue(previous);
            int[]? ownBuckets = (int[]?)layout.Buckets.GetValue(shown);
            if (previousEntries?.Length != entries?.Length ||
                previousBuckets?.Length != ownBuckets?.Length)
            {
                return false;
            }

            for (int index = 0; index < count; index++)
            {
                object previousEntry = previousEntries!.GetValue(index)!;
                int previousNext = (int)layout.EntryNext.GetValue(previousEntry)!;
                // If either side is free in this slot, both must hold the same free-list encoding.
                if (next[index] < Free || previousNext < Free)
                {
                    if (next[index] != previousNext)
                    {
                        return false;
                    }

                    continue;
                }

                if (!Same(keys[index], layout.EntryKey.GetValue(previousEntry)) ||
                    (layout.EntryValue != null &&
                        !Same(values[index], layout.EntryValue.GetValue(previousEntry))))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Clones the shown collection, drops its cached key and value views,
        /// and gives it a copy of the entries array carrying the copied keys and
        /// values (when <paramref name="keys"/> is not null).
        /// </summary>
        private object Materialize(
            object shown,
            Array? entries,
            object?[]? keys,
            object?[] values,
            bool keysShared,
            int count,
            int[] next)
        {
            HashLayout layout = Layout;
            // MemberwiseClone carries over the comparer, the count, the free list and the other
            // scalar fields unchanged. Only the arrays are replaced below.
            object copy = CloneMethod(shown);
            foreach (FieldInfo view in layout.Views)
            {
                // The clone's cached key and value views are cleared. Otherwise they would still
                // point at the source collection.
                view.SetValue(copy, null);
            }

            if (entries is null)
            {
                return copy;
            }

            // Entries are structs, so cloning the array gives independent slots. Each slot is
            // boxed, edited and written back, because SetValue on a boxed entry does not reach the
            // array.
            Array copiedEntries = (Array)entries.Clone();
            int[]? copiedBuckets = (int[]?)layout.Buckets.GetValue(shown);
            if (keys != null)
            {
                for (int index = 0; index < count; index++)
                {
                    if (next[index] < Free) continue;
                    object entry = copiedEntries.GetValue(index)!;
                    layout.EntryKey.SetValue(entry, keys[index]);
                    if (layout.EntryValue is { } storedValue)
                    {
                        storedValue.SetValue(entry, values[index]);
                    }

                    copiedEntries.SetValue(entry, index);
                }
            }

            // Buckets are rebuilt only when the keys themselves were copied. Shared keys keep
            // their stored hashes, so the source's chains stay valid.
            if (!keysShared && copiedBuckets != null && keys != null)
            {
                IEqualityComparer<TKey>? comparer = (IEqualityComparer<TKey>?)layout.Comparer.GetValue(shown);
                int[] buckets = new int[copiedBuckets.Length];
                for (int index = 0; index < count; index++)
                {
                    if (next[index] < Free) continue;
                    TKey key = (TKey)keys[index]!;
                    // Copied keys can hash differently from their sources, for example when the
                    // hash rests on reference identity. So each hash is recomputed from the copied
                    // key, with the collection's own comparer. A null key hashes to 0. A
                    // value-type key with no comparer uses its own GetHashCode.
                    int hash = key is null ? 0 : typeof(TKey).IsValueType && comparer is null ? key.GetHashCode() : comparer!.GetHashCode(key);
                    // The hash is taken as unsigned so a negative hash still lands in range. For
                    // example, hash -7 with 16 buckets gives 4294967289 % 16 = 9.
                    uint bucket = (uint)hash % (uint)buckets.Length;
                    object entry = copiedEntries.GetValue(index)!;
                    layout.EntryHash.SetValue(entry, layout.EntryHash.FieldType == typeof(uint) ? (uint)hash : hash);
                    // Buckets hold entry index plus one, so 0 marks an empty bucket and
                    // subtracting one gives -1 as the end of the chain. The entry is threaded in
                    // at the head of its bucket's chain.
                    layout.EntryNext.SetValue(entry, buckets[bucket] - 1);
                    copiedEntries.SetValue(entry, index);
                    // This stores index + 1. After entry 3 is placed, its bucket holds 4, and the
                    // next entry hashed there gets next = 3.
                    buckets[bucket] = index + 1;
                }

                copiedBuckets = buckets;
            }
            else if (copiedBuckets != null)
            {
                // The bucket array is cloned, so the copy never shares a mutable array with the
                // live collection.
                copiedBuckets = (int[])copiedBuckets.Clone();
            }

            layout.Entries.SetValue(copy, copiedEntries);
            layout.Buckets.SetValue(copy, copiedBuckets);
            return copy;
        }
    }

    private sealed class DictionaryCopier<TKey, TValue> : HashCopier<TKey>
    {
        private static readonly HashLayout DictionaryLayout = HashLayout.Create(
            typeof(Dictionary<TKey, TValue>),
            "hashCode",
            "next",
            "key",
            "value",
            "_keys",
            "_values");

        protected override HashLayout Layout => DictionaryLayout;

        protected override bool ValuesShared => ElementCopier<TValue>.isShared;
    }

    private sealed class HashSetCopier<T> : HashCopier<T>
    {
        private static readonly HashLayout SetLayout = HashLayout.Create(
            typeof(HashSet<T>),
            "HashCode",
            "Next",
            "Value",
            null);

        protected override HashLayout Layout => SetLayout;

        /// <summary>
        /// A HashSet entry has no value field, so there is nothing beyond the keys to copy.
        /// </summary>
        protected override bool ValuesShared => true;
    }

    private enum CopyKind
    {
        Shared = 0,
        Reference = 1,
        Value = 2,
        Collection2 = 3,
        Unsupported = 4,
    }

    private interface ICollectionCopier
    {
        (object Copy, bool Reused) CopyCollection(object value, CopyPass pass);
    }
}
