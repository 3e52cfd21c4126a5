namespace Trading3 { public sealed class SignalEngine { } }
