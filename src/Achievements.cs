namespace CyriBex.Skills
{
}
