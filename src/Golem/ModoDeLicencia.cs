namespace Golem {
    // COMO ARRANCA EL PROXY SEGUN SU LICENCIA. Sin golem.lic, evaluacion
    public enum ModoDeLicencia {
        Evaluacion,
        Licenciado,
        MantenimientoCaducado
    }
}
