/*
 * Defines the exception types that wrapper code throws when a native call fails. IException stores
 * a description and the name of the failing function, and each subclass differs from it only by
 * type, so callers can catch one kind of failure or catch IException for all of them. Each class
 * has a public parameterless constructor and an internal one that fills both values through
 * setDescription and setFunctionName. Neither value is checked, so null or empty text is stored as
 * given.
 */
using System;

namespace BGAPI2.Exceptions
{
  public class IException : Exception
  {
    /// <summary>
    /// Holds the description returned by GetErrorDescription and ToString. It is kept apart from
    /// Exception.Message, which only the base-chaining constructor below sets.
    /// </summary>
    private String mErrorMsg;
    private string mFunctionName;

    public IException()
    {
    }

    /// <summary>
    /// Chains to Exception(description), so Message and the stored description agree for this
    /// constructor, unlike the subclass constructors below.
    /// </summary>
    internal IException(String description, String funcname) : base(description)
    {
      setDescription(description);
      setFunctionName(funcname);
    }

    public String GetFunctionName()
    {
      return mFunctionName;
    }

    public String GetErrorDescription()
    {
      return mErrorMsg;
    }

    /// <summary>
    /// Returns only the description, with no type name or stack trace. An empty description is
    /// replaced by a fixed fallback text, which is also written back into the field; a null
    /// description is returned as null.
    /// </summary>
    public override String ToString()
    {
      if (mErrorMsg == "")
      {
        mErrorMsg = "Error while retrieving the erorr message!";
      }
      return mErrorMsg;
    }

    internal void setDescription(String description)
    {
      mErrorMsg = description;
    }

    internal void setFunctionName(String funcname)
    {
      mFunctionName = funcname;
      // Also overwrites Exception.Source, so Source names the failing function rather than the
      // assembly.
      Source = funcname;
    }

  }

  public class ErrorException : IException
  {
    public ErrorException()
    {
    }

    /// <summary>
    /// Calls the parameterless base constructor implicitly, so Message keeps the framework's
    /// default text and the description is reachable only through GetErrorDescription or ToString.
    /// The other subclasses are built the same way.
    /// </summary>
    internal ErrorException(String description, String funcname)
    {
      setDescription(description);
      setFunctionName(funcname);
    }

  }
  public class NotInitializedException : IException
  {
    public NotInitializedException()
    {
    }

    internal NotInitializedException(String description, String funcname)
    {
      setDescription(description);
      setFunctionName(funcname);
    }

  }
  public class NotImplementedException : IException
  {
    public NotImplementedException()
    {
    }

    internal NotImplementedException(String description, String funcname)
    {
      setDescription(description);
      setFunctionName(funcname);
    }

  }
  public class ResourceInUseException : IException
  {
    public ResourceInUseException()
    {
    }

    internal ResourceInUseException(String description, String funcname)
    {
      setDescription(description);
      setFunctionName(funcname);
    }

  }


  public class AccessDeniedException : IException
  {
    public AccessDeniedException()
    {
    }

    internal AccessDeniedException(String description, String funcname)
    {
      setDescription(description);
      setFunctionName(funcname);
    }

  }


  public class InvalidHandleException : IException
  {
    public InvalidHandleException()
    {
    }

    internal InvalidHandleException(String description, String funcname)
    {
      setDescription(description);
      setFunctionName(funcname);
    }

  }


  public class LowLevelException : IException
  {
    public LowLevelException()
    {
    }

    internal LowLevelException(String description, String funcname)
    {
      setDescription(description);
      setFunctionName(funcname);
    }

  }

  public class NoDataException : IException
  {
    public NoDataException()
    {

    }

    internal NoDataException(String description, String funcname)
    {
      setDescription(description);
      setFunctionName(funcname);
    }
  }
  public class InvalidParameterException : IException
  {
    public InvalidParameterException()
    {

    }

    internal InvalidParameterException(String description, String funcname)
    {
      setDescription(description);
      setFunctionName(funcname);
    }
  }

  public class AbortException : IException
  {
    public AbortException()
    {
    }

    internal AbortException(String description, String funcname)
    {
      setDescription(description);
      setFunctionName(funcname);
    }
  }
  public class InvalidBufferException : IException
  {
    public InvalidBufferException()
    {
    }

    internal InvalidBufferException(String description, String funcname)
    {
      setDescription(description);
      setFunctionName(funcname);
    }
  }
  public class NotAvailableException : IException
  {
    public NotAvailableException()
    {
    }

    internal NotAvailableException(String description, String funcname)
    {
      setDescription(description);
      setFunctionName(funcname);
    }
  }
  public class ObjectInvalidException : IException
  {
    public ObjectInvalidException()
    {
    }

    internal ObjectInvalidException(String description, String funcname)
    {
      setDescription(description);
      setFunctionName(funcname);
    }
  }
}
