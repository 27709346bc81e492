/*
 * Names three phases: check, home and section.
 */
namespace NorviLia.Services;

public enum Phase
{
    Check,
    Home,
    Section,
}
