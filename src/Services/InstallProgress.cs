namespace SpeakLord.Services;


/// <summary>Über alle Downloads zusammengerechnete Fortschrittsmeldung für die Suite-Einrichtung.</summary>
public sealed record InstallProgress(string Title, long Done, long Total);
