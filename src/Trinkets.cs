namespace CyriBex.Equipment
{
}
