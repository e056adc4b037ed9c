/// <summary>
/// Pairs a mutable integer value with a group id fixed at construction; equality, hashing and text
/// use only the current value, so group ids never affect comparison.
/// </summary>
internal sealed class Ticket
{
    private int currentValue;
    private readonly int groupId;

    public Ticket(int value, int groupId)
    {
        SetCurrentValue(value);
        this.groupId = groupId;
    }

    public int GetCurrentValue()
    {
        return currentValue;
    }

    public void SetCurrentValue(int value)
    {
        currentValue = value;
    }

    public int GetGroupId()
    {
        return groupId;
    }

    public override bool Equals(object obj)
    {
        Ticket other = obj as Ticket;
        // Casting to object makes this a reference check, avoiding a recursive call into the
        // overloaded ==.
        if ((object)other == null)
        {
            return false;
        }
        return IsSameValue(other);
    }

    public bool IsSameValue(Ticket other)
    {
        // Assumes other is non-null; Equals and == check that first.
        return other.GetCurrentValue() == GetCurrentValue();
    }

    public static bool operator ==(Ticket left, Ticket right)
    {
        if ((object)left == null)
        {
            return (object)right == null;
        }
        if ((object)right == null)
        {
            return false;
        }
        return left.IsSameValue(right);
    }

    public static bool operator !=(Ticket left, Ticket right)
    {
        return !(left == right);
    }

    public override int GetHashCode()
    {
        // Hashes only the value, matching Equals.
        return GetCurrentValue().GetHashCode();
    }

    public override string ToString()
    {
        return GetCurrentValue().ToString();
    }
}
