// Namespaces that built files import without taking a type from them.
namespace com.sap.nw.nwbc.icm { }
namespace com.sap.nw.nwbc.search.implementation { }
namespace com.sap.nw.nwbc.util.implementation { }
namespace com.sap.nw.nwbc.model.api.runtime.navigation { }
