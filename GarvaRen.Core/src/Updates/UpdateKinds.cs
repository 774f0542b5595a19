namespace GarvaRen.Core.Updates;

/// <summary>Origem do binário em execução que define qual artefato aplicar no self-update.</summary>
public enum UpdateRuntimeKind
{
    /// <summary>Execução em ambiente de desenvolvimento — atualização in-app desativada.</summary>
    Development,
    /// <summary>Instalado via Setup → baixa e executa o setup silencioso.</summary>
    Installed,
    /// <summary>Pasta portable (app-portable) → baixa o zip e substitui os binários in-place.</summary>
    Portable
}

/// <summary>Tipo do binário dentro do release.</summary>
public enum UpdateArtifactKind { Setup, Portable }
