-- Tables of the business components that the billing SQL does not name.
CREATE TABLE BILLING.FEATURESWITCH (
    FEATURESWITCHKEY integer PRIMARY KEY,
    ACTIVEFLAG char(1) NOT NULL DEFAULT 'N'
);
