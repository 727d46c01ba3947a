namespace RadZen.DCMQ.App.Messages;

/// <summary>Asks for the configuration dialog of a queue.</summary>
public record ConfigureQueueMessage(string QueueID);

/// <summary>A queue definition was created or changed.</summary>
public record QueueConfigurationUpdatedMessage(string QueueID);

/// <summary>Asks for confirmation to delete a queue.</summary>
public record DeleteQueueMessage(string QueueID);

public record QueueDeletedMessage(string QueueID);

public record RoutingRuleUpdatedMessage(string RuleID);

public record RoutingRuleDeletedMessage(string RuleID);

/// <summary>All cancellable entries of a queue ("orphan" for the unassigned ones) were cancelled.</summary>
public record QueueEntriesCancelledMessage(string QueueID);

/// <summary>All failed entries of a queue were queued again.</summary>
public record QueueEntriesRequeuedMessage(string QueueID);
