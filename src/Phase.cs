/*
 * Names the installation stages, from starting through ready, failure or cancellation.
 */
namespace BelriZo
{
    enum Phase
    {
        Starting, Downloading, Retrying, Verifying, Installing, Ready, Failed, Cancelled
    }
}
