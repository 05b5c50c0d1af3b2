namespace KeyPulse.Core.Arcade;

public enum Difficulty
{
    Easy,
    Normal,
    Hard
}
