namespace TELRAVIK.VLM.LoggingEngine
{
  /// <summary>
  /// This enum defines special client meta data that a contract can define. The purpose of defining a value here is for the application to be  
  /// able to automatically associate a name with a custom field so that recalling this information for the user is possible down the line.
  /// This way the Department Id can be defined and the end user may not know which custom field it is, but the application does.
  /// </summary>
  public enum SpecialCustomField : byte
  {
    /// <summary>
    /// For indicating the custom field is not special.
    /// </summary>
    None,

    /// <summary>
    /// The department of an end user.
    /// </summary>
    Department,

    /// <summary>
    /// The email address of an end user.
    /// </summary>
    Email,

    /// <summary>
    /// The full name of an end user.
    /// </summary>
    FullName,

    /// <summary>
    /// The phone number of an end user.
    /// </summary>
    Phone,

    /// <summary>
    /// The cost center the end user belongs to.
    /// </summary>
    CostCenter,
  }
}
