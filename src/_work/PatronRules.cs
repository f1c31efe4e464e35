namespace LeastCount.Core
{
}
