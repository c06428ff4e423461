namespace Zenvitor.VideoEditor.Annotations
{
  /// <summary>
  /// Assertion condition type.
  /// </summary>
  public enum AssertionConditionType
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
  /// Values combine bitwise. None is 0, so test flags with HasFlag or a mask, never by equality
  /// with None.
  /// </summary>
  [System.Flags]
  public enum CollectionAccessType
  {
    None = 0,
    Read = 1,
    ModifyExistingContent = 2,
    /// <summary>
    /// UpdatedContent equals 6, which includes the ModifyExistingContent bit.
    /// </summary>
    UpdatedContent = ModifyExistingContent | 4
  }

  /// <summary>
  /// Indicates the type of parameter reference that should be used when it is accessed in a method.
  /// </summary>
  [System.Flags]
  public enum ImplicitUseKindFlags
  {
    /// <summary>
    /// Equals 1 | 2 | 4 = 7. Declaring it before the members it combines is valid.
    /// </summary>
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
    Access = 1,
    Assign = 2,
    InstantiatedWithFixedConstructorSignature = 4,
    InstantiatedNoFixedConstructorSignature = 8,
  }

  /// <summary>
  /// Indicates the target of implicit use.
  /// </summary>
  [System.Flags]
  public enum ImplicitUseTargetFlags
  {
    /// <summary>
    /// Default equals Itself (1) and WithMembers equals 3.
    /// </summary>
    Default = Itself,
    Itself = 1,
    Members = 2,
    WithMembers = Itself | Members
  }
}
