namespace DryIoc
{
    class StackTrace
    {
        public override string ToString() => "<stack trace is not available on this platform>";
    }
}
