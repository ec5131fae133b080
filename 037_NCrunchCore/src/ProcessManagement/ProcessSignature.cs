/*
 * Builds an identity for a process from the ToString text of the values given to Include, one line
 * each, in call order. Equality, hashing and ordering all use the whole text, so two signatures
 * built with the same values in the same order match as pool keys.
 */
using System;
using System.Text;

namespace nCrunch.Core.ProcessManagement
{
  public class ProcessSignature : IComparable, IComparable<ProcessSignature>
  {
    private readonly StringBuilder _signature;

    public ProcessSignature()
    {
      _signature = new StringBuilder();
    }

    public ProcessSignature Include(Object signatureComponent)
    {
      // Null is written as an empty line, so Include(null) and Include("") give the same
      // signature.
      _signature.AppendLine(signatureComponent == null ? String.Empty : signatureComponent.ToString());
      return this;
    }

    public override Int32 GetHashCode()
    {
      return _signature.ToString().GetHashCode();
    }

    public override Boolean Equals(Object obj)
    {
      if (obj is ProcessSignature)
        return CompareTo(((ProcessSignature)obj)) == 0;

      return base.Equals(obj);
    }

    public Int32 CompareTo(Object obj)
    {
      // Objects of any other type compare as -1.
      if (!(obj is ProcessSignature))
        return -1;

      return CompareTo((ProcessSignature)obj);
    }

    public Int32 CompareTo(ProcessSignature other)
    {
      // The other signature's text is compared with this one's, so the sign is the reverse of
      // comparing this with other; Equals only checks for zero.
      return other._signature.ToString().CompareTo(_signature.ToString());
    }

    public override String ToString()
    {
      return String.Format("[{0}:\n{1}\n]", GetType().Name, _signature);
    }
  }
}
