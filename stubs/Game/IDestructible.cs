// Stand-in for the game's IDestructible: anything a hit can be applied to.
public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}

public enum DestructibleType { Default, Tree, Character }
