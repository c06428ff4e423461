using System;

namespace Zenvitor.VideoEditor.Infrastructure
{
  /// <summary>
  /// Assertion condition type.
  /// </summary>
  internal enum AssertionConditionType
  {
    /// <summary>
    /// Constrains the value to be <c>true</c>.
    /// </summary>
    IS_TRUE,
    /// <summary>
    /// Constrains the value to be <c>false</c>.
    /// </summary>
    IS_FALSE,
    /// <summary>
    /// Constrains the value to be <c>null</c>.
    /// </summary>
    IS_NULL,
    /// <summary>
    /// Constrains the value to be not <c>null</c>.
    /// </summary>
    IS_NOT_NULL
  }

  /// <summary>
  /// Indicates the type of parameter reference that should be used when it is accessed in a method.
  /// </summary>
  [Flags]
  internal enum ImplicitUseKindFlags
  {
    /// <summary>
    /// Equals 1 | 2 | 4 = 7, the same value as the public copy in Zenvitor.VideoEditor.Annotations.
    /// </summary>
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
    /// <summary>
    /// Indicates implicit assignment or no-matter-what-accessing
    /// on annotated symbol (for example, a field or property).
    /// </summary>
    Access = 1,
    /// <summary>
    /// Indicates implicit assignment to a member.
    /// </summary>
    Assign = 2,
    /// <summary>
    /// Indicates implicit instantiation of a type with fixed constructor signature.
    /// That means any unused constructor parameters won't be reported as such.
    /// </summary>
    InstantiatedWithFixedConstructorSignature = 4,
    /// <summary>
    /// Indicates implicit instantiation of a type.
    /// </summary>
    InstantiatedNoFixedConstructorSignature = 8,
  }

  /// <summary>
  /// Indicates the target of implicit use.
  /// </summary>
  [Flags]
  internal enum ImplicitUseTargetFlags
  {
    /// <summary>
    /// Default equals Itself (1). Changing Itself changes Default too.
    /// </summary>
    Default = Itself,
    Itself = 1,
    /// <summary>
    /// Members of the type marked with the attribute are considered used.
    /// </summary>
    Members = 2,
    /// <summary>
    /// Equals 1 | 2 = 3.
    /// </summary>
    WithMembers = Itself | Members
  }

    /// <summary>
    /// These values match the public CollectionAccessType one for one.
    /// </summary>
    [Flags]
  internal enum CollectionAccessType
  {
    None = 0,
    Read = 1,
    ModifyExistingContent = 2,
    /// <summary>
    /// Equals 6 and includes the ModifyExistingContent bit, so a HasFlag test for
    /// ModifyExistingContent is also true for it.
    /// </summary>
    UpdatedContent = ModifyExistingContent | 4
  }
}
